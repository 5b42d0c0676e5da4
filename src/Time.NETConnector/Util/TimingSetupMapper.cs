/*
 * Turns a device and timing channel pair into a channel code from C0 to C9. It finds the track
 * section whose source list holds that pair, then normalizes that section's type through MapType.
 * Sections and their devices are scanned in order, so the first match wins. An unmatched pair or
 * an unrecognized type logs a warning and yields UNKNOWN.
 */
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Dto;
using static Time.NETConnector.Dto.TimingSetupDto;

namespace TimeNetConnector.Util
{
    public class TimingSetupMapper
    {
        private TimingSetupDto _timingSetup;

        public TimingSetupMapper(TimingSetupDto timingSetup)
        {
            _timingSetup = timingSetup;
        }

        /// <summary>
        /// Both device id and channel must match exactly by string equality. Sections and every
        /// Devices list must be non-null, since foreach over null throws.
        /// </summary>
        public string Map(string deviceId, string timingChannel)
        {
            foreach (TrackSectionDto t in _timingSetup.Sections)
            {
                foreach (TrackSectionDto.TrackSectionSourcesDto ts in t.Devices)
                {
                    if (ts.DeviceId == deviceId && ts.Channel == timingChannel)
                    {
                        return MapType(t.Type);
                    }
                }
            }
            Logging.Warn("No suitable tracksection for device: " + deviceId + " and timing channel: " + timingChannel + " found. Fallback to UNKNOWN.");
            return "UNKNOWN";
        }

        /// <summary>
        /// Accepts either a code or its role name, so both FINISH and C1 give C1; matching is
        /// case-sensitive, so "finish" gives UNKNOWN.
        /// </summary>
        public string MapType(string type)
        {
            switch (type)
            {
                case "C0":
                case "START":
                    return "C0";
                case "C1":
                case "FINISH":
                    return "C1";
                // INTERMEDIATEn maps to C(n+1), e.g. INTERMEDIATE3 gives C4.
                case "C2":
                case "INTERMEDIATE1":
                    return "C2";
                case "C3":
                case "INTERMEDIATE2":
                    return "C3";
                case "C4":
                case "INTERMEDIATE3":
                    return "C4";
                case "C5":
                case "INTERMEDIATE4":
                    return "C5";
                case "C6":
                case "INTERMEDIATE5":
                    return "C6";
                case "C7":
                case "INTERMEDIATE6":
                    return "C7";
                case "C8":
                case "INTERMEDIATE7":
                    return "C8";
                case "C9":
                case "INTERMEDIATE8":
                    return "C9";
                default:
                    Logging.Warn("Could not map timing channel: " + type + ". Fallback to UNKNOWN.");
                    return "UNKNOWN";
            }
        }
    }
}
