/*
 * Holds a user's profile, contact details and roles; roles sit in a HashSet, so a repeated role
 * name is kept once.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class UserDto : IDto
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Company { get; set; }
        public AddressDto Address { get; set; }
        public string PhoneNumber { get; set; }
        public string CellPhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public string Website { get; set; }
        public HashSet<string> Roles { get; set; }
    }
}
