/*
 * Device component carrying a name and a 64-bit LastUpdated value, with no logic.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class AppSettingsDto : IDeviceComponent
    {
        public Int64 LastUpdated { get; set; }
        public string Name { get; set; }
    }
}
