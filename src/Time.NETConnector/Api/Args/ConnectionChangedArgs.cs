/*
 * Holds a single topic string, set by the constructor and changeable afterwards.
 */
namespace Time.NETConnector.Api.Args
{
    public class ConnectionChangedArgs
    {
        public string Topic { get; set; }

        public ConnectionChangedArgs(string topic)
        {
            Topic = topic;
        }
    }
}
