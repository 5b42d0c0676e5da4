/*
 * Holds one run: its id, the competitor, and its section times in a string-keyed dictionary of
 * SectionTimeDto, a type brought in by the static import.
 */
using System.Collections.Generic;
using static Time.NETConnector.Dto.HeatCycleDto.RunEntryDto.RunEntryData;

namespace Time.NETConnector.Dto
{
    public class RunDto : IDto
    {
        public string Id { get; set; }
        public CompetitorDto Competitor { get; set; }
        public IDictionary<string, SectionTimeDto> Sections { get; set; }
    }
}
