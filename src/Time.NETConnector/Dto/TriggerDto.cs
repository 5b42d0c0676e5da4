/*
 * Carries one trigger event from a timing device, including an optional start number, and maps the
 * trigger type string to the TriggerType enum.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class TriggerDto : IDto
    {
        public const string _CLEAR = "ClearTrigger";
        public const string _DSQ = "Disqualified";

        public string DeviceId { get; set; }
        public long Timestamp { get; set; }
        public string TimingChannel { get; set; }
        public bool FallingEdge { get; set; }
        public bool Inverse { get; set; }
        public bool Valid { get; set; }
        public bool Blocked { get; set; }
        public string TriggerSource { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// ToString prints this through its own ToString, or nothing when it is null.
        /// </summary>
        public TriggerStartnumberDto Startnumber { get; set; }
        /// <summary>
        /// TimeOffset is a short, so it holds values from -32768 to 32767.
        /// </summary>
        public short TimeOffset { get; set; }

        public override string ToString()
        {
            return "Trigger: DeviceId=" + DeviceId + ", Timestamp=" + Timestamp + ", TimingChannel=" + TimingChannel + ", FallingEdge=" + FallingEdge + ", " +
                "Inverse=" + Inverse + ", Valid=" + Valid + ", Blocked=" + Blocked + ", TriggerSource=" + TriggerSource + ", Type=" + Type + ", Startnumber=" + Startnumber + "," +
                "TimeOffset=" + TimeOffset;
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "ClearTrigger" gives CLEAR, "Disqualified" gives
        /// DSQ, and any other text, including null or "cleartrigger", gives REGULAR.
        /// </summary>
        public static TriggerType mapTypeString(string type)
        {
            switch (type)
            {
                case _CLEAR: return TriggerType.CLEAR;
                case _DSQ: return TriggerType.DSQ;
                default: return TriggerType.REGULAR;
            }
        }
    }
    public class TriggerStartnumberDto
    {
        public int StartNumber { get; set; }
        public string Type { get; set; }

        public override string ToString()
        {
            return "TriggerStartNumberDto: StartNumber=" + StartNumber + ", Type=" + Type;
        }
    }
}
