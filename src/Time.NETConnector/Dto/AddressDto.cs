/*
 * Plain postal address carrier with four string properties and no validation or logic.
 */
namespace Time.NETConnector.Dto
{
    public class AddressDto
    {
        public string Street { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
    }
}
