/*
 * Lists cancellation kinds; UNDEFINED comes first, so it is the zero default.
 */
namespace Time.NETConnector.Dto
{
    public enum Cancellation
    {
        UNDEFINED, DNF, DNS, DSQ
    }
}
