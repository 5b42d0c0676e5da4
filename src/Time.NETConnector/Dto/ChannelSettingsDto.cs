/*
 * Device component with C0 and C1 dead-time settings, kept as strings.
 */
using System;
namespace Time.NETConnector.Dto
{
    public class ChannelSettingsDto : IDeviceComponent
    {
        public Int64 LastUpdated { get; set; }
        public string C0DeadTime_ms { get; set; }
        public string C1DeadTime_ms { get; set; }

    }
}
