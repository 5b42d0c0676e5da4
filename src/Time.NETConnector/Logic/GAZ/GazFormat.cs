/*
 * Lists display formats in groups: running time, finish time with or without rank, total time,
 * intermediate and speed. RunningTime comes first, so it is the zero default.
 */
namespace Time.NETConnector.Logic.GAZ
{
    public enum GazFormat
    {
        RunningTime, 
        RunningTime_MMSS,
        RunningTime_HHMMSS,
        RunningTime_HHMMSSz,
        FinishTime_Rank, 
        FinishTime_HHMMSS_Rank, 
        FinishTime_HHMMSSz_Rank,
        FinishTime_HHMMSSzh_Rank,
        FinishTime_HHMMSSzht_Rank,
        FinishTime_NoRank, 
        TotalTime_Rank, 
        TotalTime_NoRank, 
        Intermediate,
        Speed_KMH, 
        Speed_MS, 
        Speed_MPH
    }
}
