/*
 * Body item for adding a competitor: an optional start number and free user data.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class CompetitorCreateDto : IDto
    {
        public int? StartNumber { get; set; }
        public IDictionary<string, string> UserData { get; set; }
    }
}
