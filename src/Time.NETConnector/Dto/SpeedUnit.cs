/*
 * Lists speed units; M_S comes first, so it is the zero default.
 */
namespace Time.NETConnector.Dto
{
    public enum SpeedUnit
    {
        M_S, KM_H, MP_H
    }
}
