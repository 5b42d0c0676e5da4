namespace Time.NETConnector.Dto
{
    /// <summary>
    /// Same time units as SectionTimeDto, unix 100 ns plus an offset in minutes.
    /// </summary>
    public class ManualTriggerDto : IDto
    {
        // the track section (START, INTERMEDIATE1.., FINISH) and its time
        public string Section { get; set; }
        public long Timestamp_100ns { get; set; }
        public short TimeOffset_m { get; set; }
    }
}
