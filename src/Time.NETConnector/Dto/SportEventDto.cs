/*
 * Summary of a sport event: id, name, owner, state as plain text, and start and end. ToString
 * shows only the id, name and state.
 */
namespace Time.NETConnector.Dto
{
    public class SportEventDto : IDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
        public string OwnerId { get; set; }
        // unix timestamps in seconds
        public long Start { get; set; }
        public long End { get; set; }

        public override string ToString()
        {
            return "SportEvent: Id=" + Id + ", Name=" + Name + ", State=" + State;
        }
    }
}
