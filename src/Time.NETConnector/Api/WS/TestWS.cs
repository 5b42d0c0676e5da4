/*
 * Opens a websocket to a fixed address, sends a STOMP CONNECT once it opens, subscribes to the
 * reply queue and prints every received frame after deserializing it. Subscription frames come
 * from the shared StompMessageBuilder, with ids formed from the constructor's subId and the
 * destination. subEvent adds a subscription to one fixed sport event topic.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using WebSocket4Net;
using Time.NETConnector.Api.Stomp;

namespace Time.NETConnector.Api.WS
{
    public class TestWS
    {
        private string _subId;
        private WebSocket4Net.WebSocket _socket;

        public TestWS(string subId)
        {
            _subId = subId;
            _socket = new WebSocket("wss://dev.timing-service.example/devices/websocket");

            _socket.Opened += new EventHandler(SocketOpened);
            _socket.Closed += new EventHandler(SocketClosed);
            _socket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(SocketReceived);
            _socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(SocketFailure);

            // Open runs only after all four handlers are attached, so an early Opened or Error
            // event still reaches them.
            _socket.Open();
        }

        private void SocketFailure(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            Console.WriteLine("socket failure");
        }

        private void SocketReceived(object sender, MessageReceivedEventArgs e)
        {
            Console.WriteLine(StompSerializer.Instance.Deserialize(e.Message));
        }

        private void SocketClosed(object sender, EventArgs e)
        {
            Console.WriteLine("socket closed");
        }

        private void SocketOpened(object sender, EventArgs e)
        {
            _socket.Send(StompMessageBuilder.Instance.ConnectMessage().Build().ToString());
            // Pauses one second between the CONNECT frame and the first SUBSCRIBE, blocking the
            // thread that raised Opened.
            Thread.Sleep(1000);
            _socket.Send(GenerateSubscribeMessage("/user/queue/reply").ToString());
        }

        public void subEvent()
        {
            _socket.Send(GenerateSubscribeMessage("/topic/sportevents/e23ee230-2dcd-4fde-8e83-91dc66b6c8a3/update").ToString());
        }

        protected StompMessage GenerateSubscribeMessage(String destination)
        {
            // With subId "a", the id for /user/queue/reply is "a-/user/queue/reply".
            return StompMessageBuilder.Instance
                .SetCommand(StompCommand.SUBSCRIBE)
                .AddId(_subId + "-" + destination)
                .AddDestination(destination)
                .Build();
        }
    }
}
