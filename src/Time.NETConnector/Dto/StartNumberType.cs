/*
 * Lists start number kinds; SEQUENTIAL, not UNKOWN, is the zero default.
 */
namespace Time.NETConnector.Dto
{
    public enum StartNumberType
    {
        SEQUENTIAL, MANUAL, SUGGESTED, MEMO, UNKOWN
    }
}
