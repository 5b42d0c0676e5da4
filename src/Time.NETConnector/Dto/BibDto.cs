/*
 * Links a start number to an event, heat and device, plus a TriggerDto.
 */
namespace Time.NETConnector.Dto
{ 
    public class BibDto : IDto
    {
        public string EventId { get; set; }
        public string HeatId { get; set; }
        public int StartNumber { get; set; }
        public string DeviceId { get; set; }
        public TriggerDto Trigger { get; set; }
    }
}
