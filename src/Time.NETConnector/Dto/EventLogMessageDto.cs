/*
 * One event-log entry with its type, message and timestamp; ToString prints the type and the
 * message.
 */
namespace Time.NETConnector.Dto
{
    public class EventLogMessageDto : IDto
    {
        public EventLogType Type { get; set; }
        public string Message { get; set; }
        public long Timestamp { get; set; }

        public override string ToString()
        {
            return Type + ": " + Message;
        }
    }
}
