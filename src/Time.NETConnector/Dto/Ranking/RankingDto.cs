/*
 * Base ranking holding rank entries; ToString writes a fixed prefix followed by each entry's text.
 */
using System.Collections.Generic;
using System.Text;

namespace Time.NETConnector.Dto.Ranking
{
    public class RankingDto : IDto
    {
        public class RankingEntryDto
        {
            public string CompetitorId { get; set; }
            public int Rank { get; set; }
            public long RunTime { get; set; }
            public string State { get; set; }      

            public override string ToString()
            {
                return $"CompetitorId={CompetitorId}, Rank={Rank}, RunTime={RunTime}, State={State}";
            }
        }

        public IList<RankingEntryDto> Entries { get; set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("HeatId ={ HeatId}, ");
            // Each entry is followed by a space; Entries must be set, since a null list throws
            // here.
            foreach (RankingEntryDto rankingEntryDto in Entries)
            {
                stringBuilder.Append(rankingEntryDto + " ");
            }

            return stringBuilder.ToString();
        }
    }
}
