namespace Time.NETConnector.Logic.GAZ
{
    public enum GazAddress
    {
        None, 
        A, B, C, D,
        E, F, G, H, I
    }
}
