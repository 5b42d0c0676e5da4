/*
 * Declares a parameterless void callback, so handlers receive no event data.
 */
namespace Time.NETConnector.Api.WS
{
    public delegate void ConnectionChangeHandler();
}
