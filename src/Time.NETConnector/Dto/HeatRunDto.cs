/*
 * A run entry together with the id of its heat; the copy constructor takes over the run's fields
 * and shares its Data object.
 */
namespace Time.NETConnector.Dto
{
    public class HeatRunDto : HeatCycleDto.RunEntryDto
    {
        private const string _FINISH = "FINISH";

        public string HeatId { get; set; }

        public HeatRunDto()
        {
        }

        public HeatRunDto(string heatId, HeatCycleDto.RunEntryDto run)
        {
            HeatId = heatId;
            CompetitorId = run.CompetitorId;
            RunId = run.RunId;
            State = run.State;
            Data = run.Data;
        }

        public bool IsFinished()
        {
            // Null Data or null Sections counts as not finished.
            return Data?.Sections != null && Data.Sections.ContainsKey(_FINISH);
        }
    }
}
