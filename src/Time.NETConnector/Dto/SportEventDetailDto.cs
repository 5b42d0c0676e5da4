/*
 * Extends the summary SportEventDto with the full detail of one event: timing setup, competitors,
 * heats, registration fields wrapped in CompetitorDataDto, and the overall ranking.
 */
using System.Collections.Generic;
using Time.NETConnector.Dto.Ranking;

namespace Time.NETConnector.Dto
{
    public class SportEventDetailDto : SportEventDto
    {
        public TimingSetupDto Setup { get; set; }
        public IList<CompetitorDto> Competitors { get; set; }
        public IList<HeatDto> Heats { get; set; }
        public CompetitorDataDto CompetitorData { get; set; }
        public EventRankingDto OverallRanking { get; set; }
    }

    public class CompetitorDataDto : IDto
    {
        public IList<RegistrationFieldDto> Data { get; set; }
    }
}
