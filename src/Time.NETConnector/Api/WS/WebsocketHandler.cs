/*
 * Keeps one STOMP session over a WebSocket4Net socket to the service. Connect opens the socket and
 * sends CONNECT once the socket is open. The server's CONNECTED marks the session live and sends
 * all stored subscriptions; it raises ConnectionEstablished the first time and
 * ConnectionReconnected after that. Incoming MESSAGE frames that pass IsEntity become
 * EntityReceivedArgs. A lost socket is replaced after one second unless Close was called or
 * automatic reconnection is off. The socket, the flags and the subscription table are shared by
 * caller threads and socket callbacks, and every change to them happens under _socketLock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebSocket4Net;
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Api.Args;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.WS
{
    /**
     * A STOMP connection over a websocket to the timing service.
     * 
     * A MESSAGE on a subscribed topic (matching TopicRegex) whose entity is a T is handed on by EntityReceived,
     * on the reply queue by IndividualEntityReceived; every other frame by MessageReceived.
     * The subscriptions are kept and sent again when the connection was lost and established again.
     */
    public abstract class WebsocketHandler<T>
    {
        private const string _INDIVIDUAL_REPLY_QUEUE = "/user/queue/reply";
        private const string _HEADER_SUBSCRIPTION = "subscription";
        private const int _RECONNECT_DELAY_MS = 1000;

        private readonly string _url;
        private readonly bool _autoReconnect;
        private readonly object _socketLock = new object();
        /// <summary>
        /// Maps each topic to its subscription id ("sub-0", "sub-1", ...); the id goes out in
        /// SUBSCRIBE and is matched against the subscription header of incoming frames.
        /// </summary>
        private readonly Dictionary<string, string> _subscriptions = new Dictionary<string, string>();
        private WebSocket _socket;
        private bool _connected;
        /// <summary>
        /// Set by the first CONNECTED and never cleared, so every later CONNECTED counts as a
        /// reconnect.
        /// </summary>
        private bool _wasConnected;
        private bool _closed;
        /// <summary>
        /// Never reset, not even by Close, so ids stay distinct for the handler's whole life.
        /// </summary>
        private int _subscriptionCounter;

        public event ConnectionChangeHandler ConnectionEstablished;
        public event ConnectionChangeHandler ConnectionReconnected;
        public event SocketFailureHandler ConnectionFailure;
        public event EntityHandler<T> EntityReceived;
        public event EntityHandler<T> IndividualEntityReceived;
        public event MessageHandler MessageReceived;

        protected abstract string Topic { get; set; }
        protected abstract Regex TopicRegex { get; set; }

        public abstract void SubscribeAll(IList<string> ids);

        protected WebsocketHandler(bool dev, string endpoint, bool autoReconnect)
        {
            _url = ApiUrls.WebsocketUrl(dev, endpoint);
            _autoReconnect = autoReconnect;
        }

        public void Connect()
        {
            lock (_socketLock)
            {
                _closed = false;
                _connected = false;
                _socket = new WebSocket(_url);
                // The callbacks capture this socket, not the field, so SocketClosed can tell
                // events of a replaced socket from those of the current one.
                WebSocket socket = _socket;
                socket.Opened += (s, e) => Send(socket, Build(b => b.ConnectMessage()));
                socket.MessageReceived += (s, e) => FrameReceived(e.Message);
                socket.Error += (s, e) => SocketError(socket, e.Exception);
                socket.Closed += (s, e) => SocketClosed(socket);
                socket.Open();
            }
        }

        public void Close()
        {
            lock (_socketLock)
            {
                _closed = true;
                _connected = false;
                // Clearing the table means a later Connect starts with no subscriptions, and
                // messages still arriving for the old ids fail IsEntity.
                _subscriptions.Clear();
                if (_socket != null && _socket.State == WebSocketState.Open)
                {
                    Send(_socket, Build(b => b.SetCommand(StompCommand.DISCONNECT)));
                }
                _socket?.Close();
            }
        }

        public bool IsClosed()
        {
            return _closed;
        }

        public void SubscribeTopic()
        {
            SubscribeTopic(Topic);
        }

        public void SubscribeById(string id)
        {
            // Topic serves as a format string here; if it holds no {0}, the result equals Topic.
            SubscribeTopic(string.Format(Topic, id));
        }

        public void SubscribeForIndividualReplies()
        {
            SubscribeTopic(_INDIVIDUAL_REPLY_QUEUE);
        }

        public void SubscribeTopic(string topic)
        {
            lock (_socketLock)
            {
                // A repeated topic keeps its first id and is not sent again.
                if (_subscriptions.ContainsKey(topic))
                {
                    return;
                }
                _subscriptions[topic] = "sub-" + _subscriptionCounter++;
                // For example, on a new handler a first topic stored before Connect gets "sub-0"
                // and is sent only when CONNECTED arrives.
                if (_connected)
                {
                    SendSubscription(topic, _subscriptions[topic]);
                }
            }
        }

        private void SendSubscription(string topic, string id)
        {
            Send(_socket, Build(b => b
                .SetCommand(StompCommand.SUBSCRIBE)
                .AddId(id)
                .AddDestination(topic)));
        }

        // the one builder serves the socket threads of every handler: each frame is built under its lock
        private static StompMessage Build(Func<StompMessageBuilder, StompMessageBuilder> frame)
        {
            lock (StompMessageBuilder.Instance)
            {
                return frame(StompMessageBuilder.Instance).Build();
            }
        }

        private void Send(WebSocket socket, StompMessage message)
        {
            socket.Send(StompSerializer.Instance.Serialize(message));
        }

        private void FrameReceived(string frame)
        {
            StompMessage message = StompSerializer.Instance.Deserialize(frame);
            // Null means a heart-beat or text that is not a STOMP frame, and it is dropped.
            if (message == null)
            {
                return;
            }
            if (message.IsCommand(StompCommand.CONNECTED))
            {
                // No return follows, so CONNECTED also reaches MessageReceived below, as do ERROR
                // and RECEIPT frames and MESSAGE frames that are not entities.
                ConnectedReceived();
            }
            else if (message.IsCommand(StompCommand.MESSAGE) && IsEntity(message))
            {
                EntityReceivedArgs<T> args = CreateArgs(message.Body);
                // The reply queue goes to IndividualEntityReceived and every subscribed topic to
                // EntityReceived; both run on the thread that raised the socket's MessageReceived.
                if (message.Destination() == _INDIVIDUAL_REPLY_QUEUE)
                {
                    IndividualEntityReceived?.Invoke(args);
                }
                else
                {
                    EntityReceived?.Invoke(args);
                }
                return;
            }
            MessageReceived?.Invoke(new StompMessageArgs(message));
        }

        private void ConnectedReceived()
        {
            bool reconnected;
            lock (_socketLock)
            {
                _connected = true;
                reconnected = _wasConnected;
                _wasConnected = true;
                // Resending inside the lock keeps SubscribeTopic from also sending a topic that
                // this loop sends, since SubscribeTopic sees either the old or the new _connected.
                foreach (KeyValuePair<string, string> subscription in _subscriptions)
                {
                    SendSubscription(subscription.Key, subscription.Value);
                }
            }
            // The events are raised after the lock is released, so other threads can take the lock
            // while the handlers run.
            if (reconnected)
            {
                Logging.Info("Websocket reconnected: " + _url);
                ConnectionReconnected?.Invoke();
            }
            else
            {
                ConnectionEstablished?.Invoke();
            }
        }

        private bool IsEntity(StompMessage message)
        {
            string destination = message.Destination();
            string subscription;
            message.Headers.TryGetValue(_HEADER_SUBSCRIPTION, out subscription);
            lock (_socketLock)
            {
                // Frames for a subscription no longer in the table, for example after Close, are
                // not treated as entities.
                if (destination == null || !_subscriptions.ContainsValue(subscription))
                {
                    return false;
                }
            }
            if (destination != _INDIVIDUAL_REPLY_QUEUE && !TopicRegex.IsMatch(destination))
            {
                return false;
            }
            try
            {
                // For example, with T = ServerTimeDto the body must be a JSON object whose
                // entityType is "ServerTimeDto"; invalid JSON or a JSON array throws inside Parse
                // and yields false.
                return JObject.Parse(message.Body)[DtoHelper<T>._ENTITY_TYPE]?.ToString() == typeof(T).Name;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        private static EntityReceivedArgs<T> CreateArgs(string body)
        {
            // A bulk notification fills Entities from the envelope's entities array and leaves
            // Entity at default; any other type fills Entity and leaves Entities null.
            NotificationType notificationType = NotificationTypeMethods.GetNotificationType(body);
            bool isBulk = NotificationTypeMethods.IsBulk(notificationType);
            return new EntityReceivedArgs<T>
            {
                NotificationType = notificationType,
                IsBulk = isBulk,
                Entity = isBulk ? default(T) : DtoHelper<T>.CreateDto(body),
                Entities = isBulk ? DtoHelper<T>.CreateDtos(body) : null
            };
        }

        private void SocketError(WebSocket socket, Exception ex)
        {
            Logging.Warn("Websocket failure on " + _url + ": " + ex?.Message);
            ConnectionFailure?.Invoke(ex);
            // An error on a socket that is no longer open is handled as a close, so a reconnect is
            // scheduled even if Closed never fires; if Closed fires as well, the guard in
            // SocketClosed ignores the second call.
            if (socket.State != WebSocketState.Open)
            {
                SocketClosed(socket);
            }
        }

        private void SocketClosed(WebSocket socket)
        {
            lock (_socketLock)
            {
                // Events from a replaced socket, from a closed handler or from a handler without
                // automatic reconnection end here.
                if (socket != _socket || _closed || !_autoReconnect)
                {
                    return;
                }
                _connected = false;
                _socket = null;
            }
            Task.Delay(_RECONNECT_DELAY_MS).ContinueWith(t =>
            {
                lock (_socketLock)
                {
                    // Close or a manual Connect may have run during the delay, and either one
                    // means no reconnect is needed.
                    if (_closed || _socket != null)
                    {
                        return;
                    }
                    Connect();
                }
            });
        }
    }
}
