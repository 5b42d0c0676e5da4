/*
 * Event argument that wraps one received STOMP frame for MessageReceived handlers.
 */
using Time.NETConnector.Api.Stomp;

namespace Time.NETConnector.Api.Args
{
    public class StompMessageArgs
    {
        public StompMessage Message { get; set; }

        public StompMessageArgs(StompMessage message)
        {
            Message = message;
        }
    }
}
