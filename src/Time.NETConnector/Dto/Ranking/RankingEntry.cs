/*
 * A ranking entry extended with a bib number and a total flag.
 */
namespace Time.NETConnector.Dto.Ranking
{
    public class RankingEntry : RankingDto.RankingEntryDto
    {
        public int Bib { get; set; }
        public bool IsTotal { get; set; }
    }
}
