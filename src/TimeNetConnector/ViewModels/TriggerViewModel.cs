/*
 * Fans out the Mt1TriggerHandler's events. Each trigger is serialized once, and the same line goes
 * to the table, the TCP clients and the serial port, while rankings and cancelled runs reach the
 * GAZ board keyed by start number. Changes to the bound Triggers collection and to Event go
 * through the WPF dispatcher, and _triggerLock orders trigger handling against itself and against
 * clearing. The board exists only if its port was open at construction. Close ends the handler and
 * clears the board's lanes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Api.Rest.RestCommands;
using Time.NETConnector.Communication;
using Time.NETConnector.Dto;
using Time.NETConnector.Dto.Ranking;
using Time.NETConnector.Logic;
using Time.NETConnector.Logic.GAZ;
using Time.NETConnector.Protocol;
using TimeNetConnector.Communication;
using TimeNetConnector.Util;

namespace TimeNetConnector.ViewModels
{
    /**
     * The triggers of an event: made by the Mt1TriggerHandler from the event's heat runs, sent as Daldemex ASCII
     * to the TCP clients and the COM port, shown in the table, and given to the GAZ scoreboard when its port is open.
     */
    public class TriggerViewModel : BaseViewModel
    {
        /// <summary>
        /// Current event detail, swapped by the Event setter when the handler sends updates. Its
        /// State and Competitors are read for each trigger and each ranking.
        /// </summary>
        private SportEventDetailDto _event;
        private readonly TcpCommunicator _tcpServer;
        private readonly SerialCommunicator _serialCom;
        private readonly INotificationHandler _uiNotificationHandler;
        private readonly Mt1TriggerHandler _triggerHandler;
        private readonly GazBoardManager _gazBoard;
        /// <summary>
        /// Held while one trigger is serialized and sent, and while the table is cleared.
        /// </summary>
        private readonly object _triggerLock = new object();

        public ICommand ClearTriggers { get; set; }
        public ObservableCollection<TriggerDtoModel> Triggers { get; set; }

        /// <summary>
        /// Setting it notifies bindings and passes the new precision and rounding to the GAZ board.
        /// A null event or null setup leaves the board's settings unchanged.
        /// </summary>
        public SportEventDetailDto Event
        {
            get { return _event; }
            set
            {
                _event = value;
                RaisePropertyChangedEvent("Event");
                if (_event?.Setup != null)
                {
                    _gazBoard?.UpdateTimingSetupSettings(_event.Setup.Precision, _event.Setup.Rounding);
                }
            }
        }

        public TriggerViewModel(SportEventDetailDto sportEvent, TcpCommunicator tcpServer, SerialCommunicator serialCom,
            RestInvoker invoker, INotificationHandler uiNotificationHandler, SerialCommunicator serialComGAZ)
        {
            _event = sportEvent;
            _tcpServer = tcpServer;
            _serialCom = serialCom;
            _uiNotificationHandler = uiNotificationHandler;
            Triggers = new ObservableCollection<TriggerDtoModel>();
            ClearTriggers = new BaseCommand(clearTriggers);

            // The board is built only if its port is open at this moment; opening the port later
            // gives this view model no board.
            if (serialComGAZ != null && serialComGAZ.IsOpen())
            {
                _gazBoard = new GazBoardManager(SettingsViewModel.GetGAZLineCount(), SettingsViewModel.GetStandingTimeFinish(),
                    SettingsViewModel.GetStandingTimeIntermediate(), GetServerTimeDifference(invoker), serialComGAZ,
                    _event.Setup.Precision, _event.Setup.Rounding);
            }

            _triggerHandler = new Mt1TriggerHandler(sportEvent, MainViewModel.IsDev);
            _triggerHandler.TriggerReceived += (s, trigger) => TriggerReceived(trigger);
            _triggerHandler.EventLogMessageReceived += (s, message) => _uiNotificationHandler.Notify(message.ToString());
            _triggerHandler.ConnectionFailure += (s, ex) => _uiNotificationHandler.Notify("Websocket connection failure.");
            _triggerHandler.ConnectionReconnected += (s, o) => _uiNotificationHandler.Notify("Websocket reconnected.");
            // Event is set on the UI thread because its setter raises PropertyChanged for bound
            // controls.
            _triggerHandler.EventUpdateReceived += (s, e) => Application.Current.Dispatcher.BeginInvoke(new Action(() => Event = e));
            _triggerHandler.HeatRankingReceived += (s, ranking) => _gazBoard?.HandleHeatRanking(ByStartNumber(ranking.Entries, (e, bib) => e));
            // Event ranking entries are copied into RankingEntry objects, with the bib taken from
            // the start number and IsTotal set.
            _triggerHandler.EventRankingReceived += (s, ranking) => _gazBoard?.HandleEventRanking(ByStartNumber(ranking.Entries, (e, bib) => new RankingEntry
            {
                CompetitorId = e.CompetitorId,
                Rank = e.Rank,
                RunTime = e.RunTime,
                State = e.State,
                Bib = bib,
                IsTotal = true
            }));
            _triggerHandler.RunCancelledReceived += (s, run) => RunCancelled(run);
        }

        // the local clock less the server's, in 100 ns
        private long GetServerTimeDifference(RestInvoker invoker)
        {
            try
            {
                ServerTimeDto serverTime = invoker.Invoke(new GetServerTimeCommand());
                // Ticks are 100 ns units, so a local clock 2 s ahead of the server gives
                // 20,000,000, and one 2 s behind gives -20,000,000.
                return DateTime.UtcNow.Ticks - DtoHelper<ServerTimeDto>.UnixTimestamp100NanosecondsToDateTime(serverTime.Timestamp, 0).Ticks;
            }
            catch (Exception e)
            {
                Logging.Warn("Could not read the server time, the GAZ board uses the local clock. " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Keys ranking entries by start number. Entries for which StartNumberOf gives null are
        /// dropped, and when two entries share a start number, the later one wins.
        /// </summary>
        private IDictionary<int, T> ByStartNumber<T>(IList<RankingDto.RankingEntryDto> entries, Func<RankingDto.RankingEntryDto, int, T> convert)
        {
            IDictionary<int, T> ranking = new Dictionary<int, T>();
            foreach (RankingDto.RankingEntryDto entry in entries)
            {
                int? startNumber = StartNumberOf(entry.CompetitorId);
                if (startNumber.HasValue)
                {
                    ranking[startNumber.Value] = convert(entry, startNumber.Value);
                }
            }
            return ranking;
        }

        /// <summary>
        /// Linear search of the current event's competitors; returns null when no competitor has
        /// the id.
        /// </summary>
        private int? StartNumberOf(string competitorId)
        {
            return _event.Competitors.FirstOrDefault(c => c.Id == competitorId)?.StartNumber;
        }

        /// <summary>
        /// A cancelled run is shown as DNF whatever the cancellation was. Runs of unknown
        /// competitors are ignored.
        /// </summary>
        private void RunCancelled(HeatRunDto run)
        {
            int? startNumber = StartNumberOf(run.CompetitorId);
            if (startNumber.HasValue)
            {
                _gazBoard?.HandleDNF(startNumber.Value);
            }
        }

        private void TriggerReceived(TriggerDto trigger)
        {
            // Outside the LIVE and ACTIVE states, the serialized line carries the first letter of
            // the trigger source.
            bool eventInactive = _event.State != State.LIVE.ToString() && _event.State != State.ACTIVE.ToString();
            string daldemexAsciiString;
            lock (_triggerLock)
            {
                daldemexAsciiString = DaldemexAsciiSerializer.Instance.Serialize(trigger, inverseAllChannels: false, triggerSourceAware: eventInactive);
                // The row is added later on the UI thread at index 0, so the newest trigger is
                // shown first.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Triggers.Insert(0, new TriggerDtoModel(trigger, daldemexAsciiString));
                }));

                // Each output has its own try block, so a TCP failure still lets the serial port
                // and the board receive the trigger.
                try
                {
                    _tcpServer?.SendToAllClients(daldemexAsciiString);
                }
                catch (Exception)
                {
                    _uiNotificationHandler.Notify("Error sending data via TCP");
                }

                try
                {
                    _serialCom?.Write(daldemexAsciiString);
                }
                catch (Exception)
                {
                    _uiNotificationHandler.Notify("Error sending data via serial connection.");
                }

                _gazBoard?.AddTrigger(trigger);
            }
        }

        private void clearTriggers(object obj)
        {
            lock (_triggerLock)
            {
                Triggers.Clear();
            }
        }

        public override void Close()
        {
            _triggerHandler.Close();
            _gazBoard?.Stop();
            _gazBoard?.ClearLanes();
        }
    }
}
