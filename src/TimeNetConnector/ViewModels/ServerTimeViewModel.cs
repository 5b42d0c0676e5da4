/*
 * Streams server time messages. It connects a server-time websocket on construction, and once
 * connected attaches the receive handler and subscribes to all topics. After a reconnect it only
 * resubscribes. Each received ServerTimeDto is appended to ServerTimes on the UI dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto;

namespace TimeNetConnector.ViewModels
{
    public class ServerTimeViewModel : BaseViewModel
    {
        private bool _dev;
        private WebsocketHandler<ServerTimeDto> _serverTimeHandler;

        public ObservableCollection<ServerTimeDto> ServerTimes { get; set; }

        public ServerTimeViewModel(bool dev)
        {
            _dev = dev;
            ServerTimes = new ObservableCollection<ServerTimeDto>();
            InitWebsocket();
        }

        /// <summary>
        /// Closes the same handler as Close.
        /// </summary>
        public void CloseTriggerConnection()
        {
            _serverTimeHandler.Close();
        }

        private void InitWebsocket()
        {
            _serverTimeHandler = new ServerTimerHandler(_dev, "/devices/websocket");
            _serverTimeHandler.ConnectionEstablished += ServerTimeEstablished;
            _serverTimeHandler.ConnectionReconnected += ServerConnectionReconnected;
            _serverTimeHandler.Connect();
        }

        private void ServerTimeEstablished()
        {
            // Attached on establish only, since the reconnect path just resubscribes.
            _serverTimeHandler.EntityReceived += ServerTimeReceived;
            _serverTimeHandler.SubscribeAll(null);
        }

        private void ServerConnectionReconnected()
        {
            _serverTimeHandler.SubscribeAll(null);
        }

        private void ServerTimeReceived(EntityReceivedArgs<ServerTimeDto> args)
        {
            // Messages arrive off the UI thread, and a WPF-bound ObservableCollection must be
            // changed on the dispatcher thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ServerTimes.Add(args.Entity);
            }));
        }

        public override void Close()
        {
            _serverTimeHandler.Close();
        }
    }
}
