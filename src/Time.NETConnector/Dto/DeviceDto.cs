/*
 * A device's Id and IdName, printed together by ToString.
 */
namespace Time.NETConnector.Dto
{
    public class DeviceDto : IDto
    {
        public string Id { get; set; }
        public string IdName { get; set; }

        public override string ToString()
        {
            return "Device: Id=" + Id + ", IdName=" + IdName;
        }
    }
}
