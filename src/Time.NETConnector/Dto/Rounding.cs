/*
 * Lists rounding modes; CUT_OFF comes first, so it is the zero default.
 */
namespace Time.NETConnector.Dto
{
    public enum Rounding
    {
        CUT_OFF, ROUND, ROUND_UP
    }
}
