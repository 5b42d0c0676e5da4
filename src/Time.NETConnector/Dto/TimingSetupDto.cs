/*
 * Describes how an event is timed: its track sections, each with a type and the device channels
 * that feed it, plus the precision and rounding applied to the event's times.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class TimingSetupDto : IDto
    {
        public class TrackSectionDto : IDto
        {
            public class TrackSectionSourcesDto : IDto
            {
                public string DeviceId { get; set; }
                public string Channel { get; set; }
            }

            public string Type { get; set; }
            public IList<TrackSectionSourcesDto> Devices { get; set; }
        }

        public IList<TrackSectionDto> Sections { get; set; }
        // decimal places of the event's times and how they are rounded
        public short Precision { get; set; }
        public Rounding Rounding { get; set; }
    }
}
