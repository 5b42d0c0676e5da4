/*
 * Ranks competitors within one section of a heat, each entry giving a rank and a numeric value;
 * Type selects the kind of section ranking.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto.Ranking
{
    public class SectionRankingEntryDto
    {
        public string CompetitorId { get; set; }
        public int Rank { get; set; }
        public double Value { get; set; }
    }

    public class SectionRankingDto : IDto
    {
        public string HeatId { get; set; }
        public string Section { get; set; }
        public ESectionRankingType Type { get; set; }
        public List<SectionRankingEntryDto> Entries { get; set; }
    }
}
