/*
 * Reason and message of a cancellation; ToString joins them, with null parts shown as empty.
 */
namespace Time.NETConnector.Dto
{
    public class CancellationDto : IDto
    {
        public string Reason { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return "Cancellation: Reason=" + Reason + ", Message=" + Message;
        }
    }
}
