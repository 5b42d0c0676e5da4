/*
 * Lists trigger kinds and turns them into strings: CLEAR and DSQ map to TriggerDto constants, and
 * every other kind maps to its enum name.
 */
namespace Time.NETConnector.Dto
{
    public enum TriggerType
    {
        CLEAR, DSQ, DNF, DNS, REGULAR
    }

    public static class TriggerTypeMethods
    {
        public static string GetStringRepresentation(TriggerType type)
        {
            switch (type)
            {
                case TriggerType.CLEAR: return TriggerDto._CLEAR;
                case TriggerType.DSQ: return TriggerDto._DSQ;
                default: return type.ToString();
            }
        }
    }
}
