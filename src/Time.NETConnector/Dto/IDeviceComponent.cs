/*
 * Requires implementers to expose a settable long LastUpdated value.
 */
namespace Time.NETConnector.Dto
{
    public interface IDeviceComponent
    {
        long LastUpdated { get; set; }
    }
}
