/*
 * Manual triggers for one competitor, each giving a section and its time.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class ManualTriggerCompetitorDto : IDto
    {
        public string CompetitorId { get; set; }
        public List<ManualTriggerDto> Triggers { get; set; }
    }
}
