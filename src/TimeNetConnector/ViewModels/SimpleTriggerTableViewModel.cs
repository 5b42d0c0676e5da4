/*
 * Relays live device triggers to local outputs. It connects a devices trigger websocket for the
 * user on construction, subscribes once connected, and keeps only triggers from the supplied
 * devices. Each accepted trigger is serialized to Daldemex ASCII and placed newest-first in the
 * table unless an equal entry is already shown. It is then sent to all TCP clients and to the
 * serial port when those exist. Connection events and non-CONNECTED STOMP messages go to the
 * notification handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Time.NETConnector.Api;
using Time.NETConnector.Api.Args;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Communication;
using Time.NETConnector.Dto;
using Time.NETConnector.Protocol;
using TimeNetConnector.Communication;
using TimeNetConnector.Util;

namespace TimeNetConnector.ViewModels
{
    public class SimpleTriggerTableViewModel : BaseViewModel
    {
        /// <summary>
        /// Filter for incoming triggers; Devices holds the same entries for display-name lookup.
        /// </summary>
        private List<DeviceDto> _devices;
        private TcpCommunicator _tcpServer;
        private SerialCommunicator _serialCom;
        private INotificationHandler _uiNotificationHandler;
        private WebsocketHandler<TriggerDto> _triggerHandler = null;
        private readonly object _triggerLock = new object();

        public ICommand ClearTriggers { get; set; }
        public ObservableCollection<TriggerDtoModel> Triggers { get; set; }
        public ObservableCollection<DeviceDto> Devices { get; set; }

        public SimpleTriggerTableViewModel(TcpCommunicator tcpServer, 
            SerialCommunicator serialCom, 
            RestInvoker invoker, 
            INotificationHandler uiNotificationHandler,
            List<DeviceDto> devices,
            string userId)
        {
            this._devices = devices;

            this.Devices = new ObservableCollection<DeviceDto>(_devices);
            this._tcpServer = tcpServer;
            this._serialCom = serialCom;
            this._uiNotificationHandler = uiNotificationHandler;
            this.ClearTriggers = new BaseCommand(clearTriggers);
            Triggers = new ObservableCollection<TriggerDtoModel>();

            _triggerHandler = new DevicesTriggerHandler(MainViewModel.IsDev, userId, "/devices/websocket");
            _triggerHandler.ConnectionEstablished += TriggerConnectionEstablished;
            _triggerHandler.ConnectionReconnected += TriggerConnectionReconnected;
            _triggerHandler.ConnectionFailure += TriggerConnectionFailure;
            _triggerHandler.EntityReceived += DeviceTriggerReceived;
            _triggerHandler.MessageReceived += MessageReceived;
            _triggerHandler.Connect();
        }

        /// <summary>
        /// Handlers are detached before closing so no callback reaches this view model afterwards.
        /// </summary>
        public override void Close()
        {
            if(_triggerHandler != null)
            {
                _triggerHandler.ConnectionEstablished -= TriggerConnectionEstablished;
                _triggerHandler.ConnectionReconnected -= TriggerConnectionReconnected;
                _triggerHandler.ConnectionFailure -= TriggerConnectionFailure;
                _triggerHandler.EntityReceived -= DeviceTriggerReceived;
                _triggerHandler.MessageReceived -= MessageReceived;
                _triggerHandler.Close();
            }
            
        }

        private void MessageReceived(StompMessageArgs args)
        {
            // CONNECTED is the normal handshake reply and is not reported.
            if(args.Message.Command != StompCommand.CONNECTED)
            {
                _uiNotificationHandler.Notify(String.Format("Websocket message received: {0}", args.Message));
            }
        }

        private void DeviceTriggerReceived(EntityReceivedArgs<TriggerDto> args)
        {
            // Triggers from devices outside the supplied list are dropped.
            if (_devices.Any(d => d.Id == args.Entity.DeviceId))
	        {
                TriggerReceived(args.Entity);
	        }
        }

        private void TriggerConnectionFailure(Exception ex)
        {
            _uiNotificationHandler.Notify("Websocket connection failure.");
        }

        private void TriggerConnectionReconnected()
        {
            _uiNotificationHandler.Notify("Websocket reconnected.");
        }

        private void TriggerConnectionEstablished()
        { 
            _triggerHandler.SubscribeTopic();
        }

        private void clearTriggers(object obj)
        {
            lock (_triggerLock)
            {
                Triggers.Clear();
            }
        }

        /// <summary>
        /// Callers here pass no eventInactive, so the serializer is not trigger-source aware.
        /// </summary>
        private void TriggerReceived(TriggerDto entity, bool eventInactive = false)
        {
            string daldemexAsciiString;
            // The lock covers serialization and both sends, so concurrent callbacks write one
            // trigger at a time.
            lock (_triggerLock)
            {
                daldemexAsciiString = DaldemexAsciiSerializer.
                        Instance.
                        Serialize(entity, inverseAllChannels: false, 
                            triggerSourceAware: eventInactive);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                                    // Contains calls TriggerDtoModel.Equals on each row, so a
                                    // trigger with the same timestamp, start number, type and
                                    // channel is not added twice.
                                    if(!Triggers.Contains(entity))
                                    {
                        // With no matching device or an empty IdName, the model keeps the
                        // trigger's own DeviceId.
                        string deviceName = Devices.FirstOrDefault(d => d.Id == entity.DeviceId)
                            ?.IdName;
                                        Triggers.Insert(0, new TriggerDtoModel(entity, daldemexAsciiString, deviceName));
                                    }

                }));

                // Each output has its own try, so a TCP failure still lets the serial write run.
                try 
                {
                    this._tcpServer?.SendToAllClients(daldemexAsciiString);
                }
                catch (Exception)
                {
                    _uiNotificationHandler.Notify("Error sending data via TCP");
                }


                try 
                {

                    this._serialCom?.Write(daldemexAsciiString); 
                } 
                catch (Exception)
                {
                    _uiNotificationHandler.Notify("Error sending data via serial connection.");
                }
            }
        }

    }


}
