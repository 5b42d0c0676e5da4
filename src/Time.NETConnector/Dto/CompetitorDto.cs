/*
 * Competitor as returned by the service. Equality and the hash code use Id alone, so two instances
 * with the same Id, or two without an Id, count as equal in sets and dictionaries.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class CompetitorDto : IDto
    {
        public string Id { get; set; }
        public int? StartNumber { get; set; }
        public IDictionary<string, string> UserData { get; set; }

        public override bool Equals(object obj)
        {
            return obj is CompetitorDto other && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return Id == null ? 0 : Id.GetHashCode();
        }

        public override string ToString()
        {
            return "Competitor: Id=" + Id + ", StartNumber=" + StartNumber;
        }
    }
}
