/*
 * A ranking tied to one event through EventId.
 */
namespace Time.NETConnector.Dto.Ranking
{
    public class EventRankingDto : RankingDto
    {
        public string EventId { get; set; }
    }
}
