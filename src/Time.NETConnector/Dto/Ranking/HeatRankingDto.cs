/*
 * A heat's ranking, carrying per-section rankings beside its entries.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto.Ranking
{
    public class HeatRankingDto : RankingDto
    {
        public string HeatId { get; set; }
        public IList<SectionRankingDto> SectionRanking { get; set; }
    }
}
