/*
 * Lists the STOMP frame commands, with client and server ones together.
 */
namespace Time.NETConnector.Api.Stomp
{
    public enum StompCommand
    {
        CONNECT, CONNECTED, DISCONNECT, SUBSCRIBE, UNSUBSCRIBE, ACK, MESSAGE, SEND, RECEIPT, ERROR
    }
}
