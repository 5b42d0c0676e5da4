/*
 * Device component holding the charger and battery readings as plain integers and flags next to
 * LastUpdated. ToString returns a header line followed by all six readings.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class BatteryInfoDto : IDeviceComponent
    {
        public Int64 LastUpdated { get; set; }
        public int ExternalVoltage { get; set; }
        public bool IsExternalVoltageSupplied { get; set; }
        public int BatteryVoltage { get; set; }
        public bool IsCharging { get; set; }
        public bool HasChargerError { get; set; }
        public int BatteryPercentage { get; set; }

        public override string ToString()
        {
            // Only the header ends in a newline; the six readings then follow on one line, each
            // preceded by a tab, some with a trailing space.
            return "BatteryInfo: " + Environment.NewLine +
                String.Format("\t ExternalVoltage={0}", ExternalVoltage) +
                String.Format("\t IsExternalVoltageSupplied={0}", IsExternalVoltageSupplied) +
                String.Format("\t BatteryVoltage={0} ", BatteryVoltage) +
                String.Format("\t IsCharging={0} ", IsCharging) +
                String.Format("\t HasChargerError={0}", HasChargerError) +
                String.Format("\t BatteryPercentage={0}", BatteryPercentage);
        }
    }
}
