/*
 * Timing readings of one device component: sync state, system time, UTC offset, sync delta and
 * when they were last updated.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class TimingInfoDto : IDeviceComponent
    {
        public Int64 LastUpdated { get; set; }
        public string SyncState { get; set; }
        public long SystemTime { get; set; }
        public int TimeOffsetUTC { get; set; }
        public long SyncDelta { get; set; }
    }
}
