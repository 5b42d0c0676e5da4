/*
 * Declares a generic void callback that receives EntityReceivedArgs of T.
 */
using Time.NETConnector.Api.WS.Args;

namespace Time.NETConnector.Api.WS
{
    public delegate void EntityHandler<T>(EntityReceivedArgs<T> args);
}
