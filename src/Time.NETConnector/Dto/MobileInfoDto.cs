/*
 * Device component read by DeviceDetailConverter under the key MobileInfo: operator, radio access
 * technology and signal strength.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class MobileInfoDto : IDeviceComponent
    {
        public Int64 LastUpdated { get; set; }
        public int Mcc { get; set; }
        public int Mnc { get; set; }
        public string OperatorName { get; set; }
        public string RadioAccessTechnology { get; set; }
        public int SignalStrength { get; set; }
    }
}
