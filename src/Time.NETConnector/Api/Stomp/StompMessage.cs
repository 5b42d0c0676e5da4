/*
 * Holds one STOMP frame as a command, a header map and a body. Each Body assignment keeps the
 * content-length header equal to the body's UTF-8 byte size, and ToString passes the frame to
 * StompSerializer for its wire text.
 */
using System.Collections.Concurrent;
using System.Text;

namespace Time.NETConnector.Api.Stomp
{
    public class StompMessage
    {
        public StompCommand Command { get; set; }
        public ConcurrentDictionary<string, string> Headers { get; private set; }

        private string _body;

        public string Body
        {
            get { return _body; }
            set
            {
                _body = value;
                // Counts bytes, not characters: a body of "héllo" gives content-length 6.
                Headers["content-length"] = Encoding.UTF8.GetByteCount(value).ToString();
            }
        }

        public StompMessage()
        {
            // Headers must exist before Body is assigned, since the setter writes into them.
            Headers = new ConcurrentDictionary<string, string>();
            Body = string.Empty;
        }

        public StompMessage(StompCommand command) : this()
        {
            Command = command;
        }

        public StompMessage(StompMessage message)
        {
            Command = message.Command;
            Headers = new ConcurrentDictionary<string, string>(message.Headers);
            // Assigns the field directly, so the content-length header comes from the copied
            // headers.
            _body = message.Body;
        }

        public void AddHeader(string key, string value)
        {
            // Leaves key mapped to value whether or not it was there before: TryAdd covers a new
            // key, and an existing entry is removed and added again with the new value.
            Headers.TryAdd(key, value);
            string tmp;
            if (Headers.ContainsKey(key) && Headers.TryRemove(key, out tmp))
            {
                Headers.TryAdd(key, value);
            }
        }

        public string Destination()
        {
            if (!Headers.ContainsKey("destination")) { return null; }
            return Headers["destination"];
        }

        public string SubscriptionId()
        {
            if (!Headers.ContainsKey("id")) { return null; }
            return Headers["id"];
        }

        public override string ToString()
        {
            return StompSerializer.Instance.Serialize(this);
        }

        public bool IsCommand(StompCommand command)
        {
            return Command == command;
        }
    }
}
