/*
 * Declares a void callback that receives a StompMessageArgs instance.
 */
using Time.NETConnector.Api.Args;

namespace Time.NETConnector.Api.WS
{
    public delegate void MessageHandler(StompMessageArgs args);
}
