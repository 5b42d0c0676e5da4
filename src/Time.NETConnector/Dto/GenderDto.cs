/*
 * Gender values exchanged in DTOs; MALE comes first, so it is the zero default.
 */
namespace Time.NETConnector.Dto
{
    public enum GenderDto
    {
        MALE, FEMALE, DIVERSE
    }
}
