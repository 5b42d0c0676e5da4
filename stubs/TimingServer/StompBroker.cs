// Part of the stand-in for the timing service (see Program.cs): a small STOMP 1.2 broker on a websocket.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace TimingServer
{
    public class StompBroker
    {
        private class Connection
        {
            public WebSocket Socket;
            public Channel<string> Outbox = Channel.CreateUnbounded<string>();
            // subscription id -> destination
            public ConcurrentDictionary<string, string> Subscriptions = new ConcurrentDictionary<string, string>();
        }

        private readonly ConcurrentDictionary<Connection, bool> _connections = new ConcurrentDictionary<Connection, bool>();
        private long _messageId;

        // bodies to send to the subscriber's reply queue when it subscribes to a destination
        public Func<string, IEnumerable<string>> RepliesOnSubscribe { get; set; } = d => Enumerable.Empty<string>();

        public async Task Run(WebSocket socket)
        {
            Connection connection = new Connection { Socket = socket };
            _connections[connection] = true;
            Task sender = SendLoop(connection);
            try
            {
                byte[] buffer = new byte[16384];
                StringBuilder text = new StringBuilder();
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    // Frames are split at every NUL and their content-length header goes unused,
                    // so a body holding a NUL is cut apart, while STOMP 1.2 reads such a body by
                    // its length.
                    foreach (string frame in text.ToString().Split('\0'))
                    {
                        if (frame.Trim('\r', '\n').Length > 0)
                        {
                            Handle(connection, frame.TrimStart('\r', '\n'));
                        }
                    }
                    text.Clear();
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _connections.TryRemove(connection, out _);
                connection.Outbox.Writer.TryComplete();
            }
            await sender;
        }

        private async Task SendLoop(Connection connection)
        {
            try
            {
                await foreach (string frame in connection.Outbox.Reader.ReadAllAsync())
                {
                    await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
        }

        private void Handle(Connection connection, string frame)
        {
            string[] lines = frame.Split('\n');
            string command = lines[0].TrimEnd('\r');
            Dictionary<string, string> headers = new Dictionary<string, string>();
            for (int i = 1; i < lines.Length && lines[i].TrimEnd('\r').Length > 0; i++)
            {
                string line = lines[i].TrimEnd('\r');
                int colon = line.IndexOf(':');
                if (colon > 0 && !headers.ContainsKey(line.Substring(0, colon)))
                {
                    headers[Unescape(line.Substring(0, colon))] = Unescape(line.Substring(colon + 1));
                }
            }

            switch (command)
            {
                case "CONNECT":
                    // Heart-beats are always refused with 0,0, and the client's accept-version and
                    // heart-beat headers are not read.
                    connection.Outbox.Writer.TryWrite("CONNECTED\nversion:1.2\nheart-beat:0,0\nserver:TimingServer-stub\n\n\0");
                    break;
                case "SUBSCRIBE":
                    string destination = headers.GetValueOrDefault("destination");
                    connection.Subscriptions[headers.GetValueOrDefault("id") ?? destination] = destination;
                    foreach (string reply in RepliesOnSubscribe(destination))
                    {
                        SendTo(connection, StompReplyQueue, reply);
                    }
                    break;
                // A receipt header is not read, so no RECEIPT frame answers DISCONNECT, though
                // STOMP 1.2 asks for one when the header is given.
                case "DISCONNECT":
                    connection.Subscriptions.Clear();
                    break;
                // SEND, UNSUBSCRIBE, ACK and the other client frames land here and get an ERROR
                // frame while the connection stays open, while STOMP 1.2 closes it after an ERROR.
                default:
                    connection.Outbox.Writer.TryWrite("ERROR\nmessage:unsupported frame " + Escape(command) + "\n\n\0");
                    break;
            }
        }

        public const string StompReplyQueue = "/user/queue/reply";

        public void Publish(string destination, string body)
        {
            foreach (Connection connection in _connections.Keys)
            {
                SendTo(connection, destination, body);
            }
        }

        private void SendTo(Connection connection, string destination, string body)
        {
            foreach (KeyValuePair<string, string> subscription in connection.Subscriptions)
            {
                if (subscription.Value == destination)
                {
                    connection.Outbox.Writer.TryWrite("MESSAGE\n" +
                        "destination:" + Escape(destination) + "\n" +
                        "subscription:" + Escape(subscription.Key) + "\n" +
                        "message-id:" + Interlocked.Increment(ref _messageId) + "\n" +
                        "content-type:application/json\n" +
                        "content-length:" + Encoding.UTF8.GetByteCount(body) + "\n\n" + body + "\0");
                }
            }
        }

        public void CloseAll()
        {
            foreach (Connection connection in _connections.Keys)
            {
                connection.Socket.Abort();
            }
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace(":", "\\c");
        }

        private static string Unescape(string value)
        {
            // one pass, so that an escaped backslash before 'c', 'n' or 'r' stays a backslash
            return Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "c" ? ":" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
        }
    }
}
