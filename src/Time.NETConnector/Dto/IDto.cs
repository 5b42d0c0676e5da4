/*
 * Marker interface without members, implemented by the transfer objects.
 */
namespace Time.NETConnector.Dto
{
    public interface IDto
    {
    }
}
