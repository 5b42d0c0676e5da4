/*
 * Enumerates field value kinds; INTEGER comes first, so it is the zero default.
 */
namespace Time.NETConnector.Dto
{
    public enum FieldType
    {
        INTEGER, FLOAT, BOOLEAN, STRING, DATE
    }
}
