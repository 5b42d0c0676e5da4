/*
 * Device component read by DeviceDetailConverter under the key DeviceInfo: device type, firmware
 * and hardware versions, and tick.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class DeviceInfoDto : IDeviceComponent
    {
        public Int64 LastUpdated { get; set; }
        public string DeviceType { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public long SysTick { get; set; }
    }
}
