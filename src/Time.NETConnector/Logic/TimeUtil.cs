/*
 * Compares two section times, which are equal only when both the time offset and the 100 ns
 * timestamp match.
 */
using static Time.NETConnector.Dto.HeatCycleDto.RunEntryDto.RunEntryData;

namespace Time.NETConnector.Logic
{
    public class TimeUtil
    {
        public static bool EqualTimes(SectionTimeDto time1, SectionTimeDto time2)
        {
            if (time1.TimeOffset_m != time2.TimeOffset_m)
            {
                return false;
            }
            return time1.Timestamp_100ns == time2.Timestamp_100ns;
        }
    }
}
