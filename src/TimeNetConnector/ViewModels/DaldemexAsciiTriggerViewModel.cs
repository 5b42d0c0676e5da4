/*
 * Shows live triggers for one sport event's devices. It collects the device ids from every section
 * of the event's timing setup and opens a trigger websocket only while the event state is LIVE or
 * ACTIVE. Once the connection is established or re-established, it subscribes one topic per
 * device. Each received trigger has its timing channel remapped through the setup mapper, is
 * wrapped with its Daldemex ASCII text, and is put at the top of the list on the UI dispatcher.
 * EventChanged rebuilds the mapper, the device set and the connection for a new event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Time.NETConnector.Api;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto;
using Time.NETConnector.Protocol;
using TimeNetConnector.Util;
using static Time.NETConnector.Dto.TimingSetupDto;

namespace TimeNetConnector.ViewModels
{
    public class DaldemexAsciiTriggerViewModel : BaseViewModel
    {
        private bool _popupEnabled;
        private string _popupText;
        private SportEventDetailDto _event;
        private bool _dev;
        /// <summary>
        /// A set, so a device listed in several sections gets a single topic subscription.
        /// </summary>
        private ISet<string> _deviceIds;
        private TimingSetupMapper _timingMapper;
        private TriggerHandler _triggerHandler = null;
        /// <summary>
        /// Guards Triggers against the Clear command and the dispatcher inserts touching it at the
        /// same time.
        /// </summary>
        private readonly object _triggerLock = new object();

        public bool PopupEnabled
        {
            get { return _popupEnabled; }
            set { _popupEnabled = value; RaisePropertyChangedEvent("PopupEnabled"); }
        }

        public string PopupText
        { 
            get { return _popupText; }
            set { _popupText = value; RaisePropertyChangedEvent("PopupText"); }
        }

        public SportEventDetailDto Event 
        { 
            get { return _event; }
            set { _event = value; RaisePropertyChangedEvent("Event"); }
        }

        public ICommand ClearTriggers { get; set; }
        public ObservableCollection<TriggerDtoModel> Triggers { get; set; }

        /// <summary>
        /// The placeholder is replaced with a device id; for id "A1" the topic is
        /// "/topic/device/A1/trigger".
        /// </summary>
        private readonly string _DEVICES_ID_TOPIC = "/topic/device/{0}/trigger";

        /// <summary>
        /// Order matters: Event must be set before the mapper and InitDeviceIds read Event.Setup,
        /// and InitWebsocket runs last because subscribing reads _deviceIds.
        /// </summary>
        public DaldemexAsciiTriggerViewModel(bool dev, SportEventDetailDto detail)
        {

            Triggers = new ObservableCollection<TriggerDtoModel>();
            this._dev = dev;
            this.Event = detail;
            this._timingMapper = new TimingSetupMapper(this.Event.Setup);
            this.ClearTriggers = new BaseCommand(clearTriggers);
            InitDeviceIds(this.Event);
            InitWebsocket();
        }

        /// <summary>
        /// InitWebsocket closes the previous handler, so the new connection subscribes only the new
        /// event's devices.
        /// </summary>
        public override void EventChanged(SportEventDetailDto dto)
        {
            this.Event = dto;
            this._timingMapper = new TimingSetupMapper(this.Event.Setup);
            InitDeviceIds(dto);
            InitWebsocket();
        }

        /// <summary>
        /// The set is built from scratch on each call, so devices dropped from the setup are no
        /// longer subscribed.
        /// </summary>
        private void InitDeviceIds(SportEventDetailDto dto)
        {
            this._deviceIds = new HashSet<string>();
            foreach (TrackSectionDto section in dto.Setup.Sections)
            {
                foreach (TrackSectionDto.TrackSectionSourcesDto devDto in section.Devices)
                {
                    if (!_deviceIds.Contains(devDto.DeviceId))
                    {
                        _deviceIds.Add(devDto.DeviceId);
                    }
                }
            }
        }

        private void clearTriggers(object obj)
        {
            lock (_triggerLock)
            {
                Triggers.Clear();
            }
        }
        /// <summary>
        /// There is at most one handler per view model. For any other event state the handler stays
        /// null and no triggers arrive, which is why Close uses a null-conditional call.
        /// </summary>
        private void InitWebsocket()
        {
            if (_triggerHandler != null)
            {
                // close websocket
                _triggerHandler.Close();
                // set handler to null
                _triggerHandler = null;
            }
                
            if(_triggerHandler == null)
            {
                // The state is a string, so it is compared against the enum member names.
                if (_event.State == State.LIVE.ToString() || _event.State == State.ACTIVE.ToString())
                {
                    _triggerHandler = new TriggerHandler(this._dev, "/devices/websocket");
                    _triggerHandler.ConnectionEstablished += TriggerEstablished;
                    _triggerHandler.ConnectionReconnected += ConnectionReconnected;
                    _triggerHandler.Connect();
                }                
            }
        }

        private void ConnectionReconnected()
        {
            SubscribeForTriggers();
        }

        private void TriggerEstablished()
        {
            // The entity handler is attached here, while the reconnect path only resubscribes the
            // topics.
            _triggerHandler.EntityReceived += TriggerReceived;
            SubscribeForTriggers();
        }

        private void SubscribeForTriggers()
        {
            foreach (String id in this._deviceIds)
            {
                _triggerHandler.SubscribeTopic(_DEVICES_ID_TOPIC.Replace("{0}", id));
            }
        }

        private void TriggerReceived(EntityReceivedArgs<TriggerDto> args)
        {
            TriggerDto trigger = args.Entity;
            // The channel is remapped on the receiving thread before dispatch, so the ASCII text
            // built in TriggerDtoModel's constructor uses the mapped channel.
            trigger.TimingChannel = _timingMapper.Map(trigger.DeviceId, trigger.TimingChannel);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (_triggerLock) 
                {
                    // Inserting at index 0 keeps the newest trigger first.
                    Triggers.Insert(0, new TriggerDtoModel(trigger));
                }
            }));

        }

        public override void Close()
        {
            _triggerHandler?.Close();
        }
    }

    public class ReplayTriggerData
    {
        public TriggerDto Trigger { get; set; }

        public HeatCycleDto.RunEntryDto RunEntry { get; set; }

        public int Rank { get; set; }
    }

    /// <summary>
    /// Copies the trigger's fields so it can be shown next to its Daldemex ASCII serialization.
    /// </summary>
    public class TriggerDtoModel : TriggerDto
    {
        public string DaldemexAsciiTrigger { get; set; }

        /// <summary>
        /// Serializes with both serializer flags false.
        /// </summary>
        public TriggerDtoModel(TriggerDto trigger) : this(trigger, 
            DaldemexAsciiSerializer.Instance.Serialize(trigger, false, false))
        { }

        public TriggerDtoModel(TriggerDto trigger, string daldemexAsciiTrigger, string deviceIdentifier = "")
        {
            this.Blocked = trigger.Blocked;
            // A non-empty deviceIdentifier, such as a display name, replaces the trigger's own
            // DeviceId.
            this.DeviceId = String.IsNullOrEmpty(deviceIdentifier) ? trigger.DeviceId : deviceIdentifier;
            this.FallingEdge = trigger.FallingEdge;
            this.Inverse = trigger.Inverse;
            this.Startnumber = trigger.Startnumber;
            this.Timestamp = trigger.Timestamp;
            this.TimingChannel = trigger.TimingChannel;
            this.TriggerSource = trigger.TriggerSource;
            this.Type = trigger.Type;
            this.Valid = trigger.Valid;
            this.TimeOffset = trigger.TimeOffset;
            this.DaldemexAsciiTrigger = daldemexAsciiTrigger;
        }

        /// <summary>
        /// A plain TriggerDto is wrapped, which also serializes it, so that both sides compare
        /// through GetHash. This lets a list of models detect an incoming DTO that is already
        /// shown.
        /// </summary>
        public override bool Equals(object obj)
        {
            TriggerDtoModel other = null;
            if (obj is TriggerDtoModel)
            {
                other = obj as TriggerDtoModel;
            }

            if(other == null && obj is TriggerDto)
            {
                other = new TriggerDtoModel(obj as TriggerDto);
            }

            return other != null && GetHash().Equals(other.GetHash());
        }

        public override int GetHashCode()
        {
            return GetHash().GetHashCode();
        }

        /// <summary>
        /// Only Timestamp, start number, Type (null becomes empty) and TimingChannel take part. Two
        /// triggers that differ only in DeviceId, Valid or Blocked are therefore equal.
        /// </summary>
        private string GetHash()
        {
            string type = this.Type ?? string.Empty;
            var builder = new System.Text.StringBuilder();
            builder.Append(this.Timestamp).Append(this.Startnumber.StartNumber)
                .Append(type).Append(this.TimingChannel);
            return HashUtil.Sha256(builder.ToString());
        }
    }

    public class ReplayData
    {
        public string HeatName { get; set; }
        public Time.NETConnector.Dto.Ranking.RankingDto Ranking { get; set; }
    }
}
