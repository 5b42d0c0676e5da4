namespace Time.NETConnector.Dto
{
    public class ServerTimeDto : IDto
    {
        // unix time in 100 ns and the time zone offset in minutes
        public long Timestamp { get; set; }
        public short TimeOffset { get; set; }

        /// <summary>
        /// TimeOffset is added before formatting, so the text shows wall time at that offset, not
        /// UTC.
        /// </summary>
        public override string ToString()
        {
            return "ServerTime: " + DtoHelper<ServerTimeDto>.UnixTimestamp100NanosecondsToDateTime(Timestamp, TimeOffset).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}
