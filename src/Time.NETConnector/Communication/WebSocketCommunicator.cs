namespace Time.NETConnector.Communication
{
}
