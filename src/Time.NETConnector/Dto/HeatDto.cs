/*
 * A heat with its name, its cycle of runs and its ranking.
 */
using Time.NETConnector.Dto.Ranking;

namespace Time.NETConnector.Dto
{
    public class HeatDto : IDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public HeatCycleDto HeatCycle { get; set; }
        public RankingDto Ranking { get; set; }
    }
}
