namespace Time.NETConnector.Dto
{
    public enum TriggerType
    {
        CLEAR, DSQ, DNF, DNS, REGULAR
    }
}
