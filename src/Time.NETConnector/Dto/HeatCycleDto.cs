/*
 * The runs of a heat cycle: each entry names a competitor and a run, its state, and the times per
 * track section.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class HeatCycleDto : IDto
    {
        public class RunEntryDto : IDto
        {
            public class RunEntryData
            {
                public class SectionTimeDto
                {
                    // unix time in 100 ns and the time zone offset in minutes
                    public long Timestamp_100ns { get; set; }
                    public short TimeOffset_m { get; set; }
                }

                public string Cancellation { get; set; }
                /// <summary>
                /// Keyed by section name; HeatRunDto treats the key FINISH as a finished run.
                /// </summary>
                public IDictionary<string, SectionTimeDto> Sections { get; set; }
            }

            public string CompetitorId { get; set; }
            public string RunId { get; set; }
            public string State { get; set; }
            public RunEntryData Data { get; set; }
        }

        public IList<RunEntryDto> Entries { get; set; }
    }
}
