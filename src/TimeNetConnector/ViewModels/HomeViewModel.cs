/*
 * Shows the user's sport events a page at a time, lets the user pick two serial ports whose choice
 * is stored in the registry, and keeps the shown events current from a websocket feed. The
 * constructor loads the first page, fills and restores the port lists, builds the paging commands
 * and then connects the websocket, whose established and reconnected callbacks subscribe to every
 * event on the current page. Incoming updates for this user replace the matching event in place on
 * the UI dispatcher. Paging commands refill Events through ResetEvents, and _eventLock serialises
 * all work on Events across these paths.
 */
using Daldemex.TimingUC.Utils;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Api.Rest;
using Time.NETConnector.Api.Rest.RestCommands;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Communication;
using Time.NETConnector.Dto;
using TimeNetConnector.Communication;
using TimeNetConnector.UserControls;
using TimeNetConnector.Util;

namespace TimeNetConnector.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Placeholder shown first in both port lists; selecting it stores an empty string in the
        /// registry, and an empty or missing stored value maps back to it.
        /// </summary>
        public static readonly string _COM_PORT_SELECT = "--No COM-PORT--";

        /// <summary>
        /// Websocket client for event details; created in InitWebsocket and closed in Close.
        /// </summary>
        private WebsocketHandler<SportEventDetailDto> _eventHandler;

        private string _popupText;
        private ObservableCollection<SportEventDto> _events;
        private ObservableCollection<string> _comPorts;
        private string _selectedComPort;
        private ObservableCollection<string> _gazComPorts;
        private string _selectedGAZComPort;

        private bool _nextEnabled;
        private bool _beforeEnabled;
        /// <summary>
        /// Zero-based page index; with the page size of 20, page p covers offsets p*20 to p*20+19.
        /// </summary>
        private int _currentPage;

        private RestInvoker _invoker;
        private string _userId;

        /// <summary>
        /// Invoked by SwitchEvent with true and by EventSelected with false.
        /// </summary>
        private Action<string, bool> _eventCallback;
        /// <summary>
        /// Guards Events while it is enumerated for subscriptions, patched by websocket updates and
        /// refilled by paging.
        /// </summary>
        private readonly object _eventLock = new object();
        private const string _COM_PORT_REGISTRY_VALUE = "COM_PORT";
        private const string _GAZ_COM_PORT_REGISTRY_VALUE = "GAZ_COM_PORT";

        public string PopupText
        {
            get
            {
                return _popupText;
            }
            set
            {
                _popupText = value;
                RaisePropertyChangedEvent("PopupText");
            }
        }

        public ObservableCollection<SportEventDto> Events
        {
            get
            {
                return _events;
            }
            set
            {
                _events = value;
                RaisePropertyChangedEvent("Events");
            }
        }

        public ObservableCollection<string> COMPorts
        {
            get
            {
                return _comPorts;
            }
            set
            {
                _comPorts = value;
                RaisePropertyChangedEvent("COMPorts");
            }
        }

        public string SelectedCOMPort
        {
            get
            {
                return _selectedComPort;
            }
            set
            {
                _selectedComPort = value;
                RaisePropertyChangedEvent("SelectedCOMPort");
                // Every assignment writes the registry, including the one made while restoring the
                // stored value in InitCOMPorts.
                if (_selectedComPort == _COM_PORT_SELECT)
                    RegistryHelper.SaveRegistryValue(RegistryHelper._REGISTRY_KEY, _COM_PORT_REGISTRY_VALUE, string.Empty);
                else
                    RegistryHelper.SaveRegistryValue(RegistryHelper._REGISTRY_KEY, _COM_PORT_REGISTRY_VALUE, _selectedComPort);
            }
        }

        public ObservableCollection<string> GAZCOMPorts
        {
            get
            {
                return _gazComPorts;
            }
            set
            {
                _gazComPorts = value;
                RaisePropertyChangedEvent("GAZCOMPorts");
            }
        }

        public string SelectedGAZCOMPort
        {
            get
            {
                return _selectedGAZComPort;
            }
            set
            {
                _selectedGAZComPort = value;
                RaisePropertyChangedEvent("SelectedGAZCOMPort");
                // Same rule as SelectedCOMPort: the placeholder is persisted as an empty string
                // under its own registry value.
                if (_selectedGAZComPort == _COM_PORT_SELECT)
                    RegistryHelper.SaveRegistryValue(RegistryHelper._REGISTRY_KEY, _GAZ_COM_PORT_REGISTRY_VALUE, string.Empty);
                else
                    RegistryHelper.SaveRegistryValue(RegistryHelper._REGISTRY_KEY, _GAZ_COM_PORT_REGISTRY_VALUE, _selectedGAZComPort);
            }
        }

        public bool NextEnabled
        {
            get
            {
                return _nextEnabled;
            }
            set
            {
                _nextEnabled = value;
                RaisePropertyChangedEvent("NextEnabled");
            }
        }

        public bool BeforeEnabled
        {
            get
            {
                return _beforeEnabled;
            }
            set
            {
                _beforeEnabled = value;
                RaisePropertyChangedEvent("BeforeEnabled");
            }
        }

        public ICommand FirstPage { get; set; }

        public ICommand PageBefore { get; set; }

        public ICommand PageNext { get; set; }

        public ICommand PageLast { get; set; }

        /// <summary>
        /// Page size for all paging queries; InitEvents and pageNextCommand ask for one more row to
        /// learn whether a further page exists.
        /// </summary>
        private static int _PAGINATION_NUMBER = 20;

        public HomeViewModel(string userId, RestInvoker restInvoker, Action<string, bool> eventSelectedCallback)
        {
            _currentPage = 0;
            _userId = userId;
            _invoker = restInvoker;
            _eventCallback = eventSelectedCallback;

            // Events are loaded before the websocket connects, so by the time a connection
            // callback subscribes, the first page is already in place.
            InitEvents();
            InitCOMPorts();
            InitCommands();

            InitWebsocket();
        }

        private void InitWebsocket()
        {
            _eventHandler = new SportEventHandler(MainViewModel.IsDev, "/devices/websocket");
            _eventHandler.ConnectionEstablished += ConnectionEstablished;
            _eventHandler.ConnectionReconnected += ConnectionReconnected;
            _eventHandler.Connect();
        }

        private void ConnectionReconnected()
        {
            // Only the subscriptions are renewed here; the EntityReceived handler added in
            // ConnectionEstablished is not added again.
            SubscribeEvent();
        }

        private void ConnectionEstablished()
        {
            _eventHandler.EntityReceived += UpdateReceived;
            SubscribeEvent();
        }

        private void SubscribeEvent()
        {
            try
            {
                lock (_eventLock)
                {
                    // If loading failed and Events is null, or the page is empty, nothing is
                    // subscribed.
                    if (Events?.Count > 0)
                    {
                        foreach (var sportEvent in Events)
                        {
                            _eventHandler.SubscribeById(sportEvent.Id);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Debug("Event websocket subscription failed: " + e.Message);
                // ShowPopup creates a WPF control, so it is marshalled onto the UI thread through
                // the application dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowPopup("Websocket subscription for events failed. See log file for detailed information.");
                });
            }
        }

        private void ShowPopup(string message)
        {
            // The dialog is bound to this view model so it reads PopupText, then opened through
            // MaterialDesign's DialogHost.
            MessageDialog messageDialog = new MessageDialog();
            PopupText = message;
            messageDialog.DataContext = this;
            DialogHost.Show(messageDialog);
        }

        private void UpdateReceived(EntityReceivedArgs<SportEventDetailDto> args)
        {
            var sportEvent = args.Entity;
            // Updates for events owned by another user are dropped before any work on the UI
            // thread.
            if (sportEvent.OwnerId != _userId)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_eventLock)
                {
                    // Only an event already on the current page is replaced, at the same index so
                    // the order stays; updates for events not shown are ignored.
                    for (var i = 0; i < Events.Count; i++)
                    {
                        if (Events[i].Id == sportEvent.Id)
                        {
                            Events.RemoveAt(i);
                            Events.Insert(i, sportEvent);
                            return;
                        }

                    }
                }
            });
        }

        private void InitEvents()
        {
            List<SportEventDto> events = null;
            try
            {
                // Asks for 21 rows from offset 0: getting 21 back means a second page exists, and
                // only the first 20 are shown.
                events = new List<SportEventDto>(_invoker.Invoke(new GetEventsByOwnerCommand(_userId, _PAGINATION_NUMBER + 1, 0)));

                Events =
                    events.Count > _PAGINATION_NUMBER ? new ObservableCollection<SportEventDto>(events.GetRange(0, _PAGINATION_NUMBER))
                        : new ObservableCollection<SportEventDto>(events);
            }
            catch (SessionExpiredException ex)
            {
                ShowPopup("The session expired. Please log in again.");
                Logging.Info("The session expired. " + ex.GetType().Name + " - " + ex.Message);
            }
            catch (Exception ex)
            {
                ShowPopup("Could not load events. Please log out and in again.");
                Logging.Info("Loading events failed: " + ex.GetType().Name + " - " + ex.Message);
            }


            // If the call threw, events is still null, Events is left unassigned and Next stays
            // disabled.
            if (events != null && events.Count > _PAGINATION_NUMBER)
            {
                NextEnabled = true;
            }
        }

        private void InitCommands()
        {
            FirstPage = new BaseCommand(firstPageCommand);
            PageBefore = new BaseCommand(pageBeforeCommand);
            PageNext = new BaseCommand(pageNextCommand);
            PageLast = new BaseCommand(pageLastCommand);
        }

        /// <summary>
        /// Walks forward from the current page until a page comes back empty, keeping the last
        /// non-empty one. With 45 events from page 0, offsets 0, 20 and 40 return 20, 20 and 5 rows
        /// and offset 60 returns none, so _currentPage reaches 3, the 5-row page is shown and the
        /// decrement leaves the index at 2. With exactly 40 events the second page is shown and the
        /// index ends at 1.
        /// </summary>
        private void pageLastCommand(object obj)
        {
            try
            {
                var list = _invoker.Invoke(new GetEventsByOwnerCommand(_userId, _PAGINATION_NUMBER, _currentPage * _PAGINATION_NUMBER));
                IList<SportEventDto> newEvents = Events;

                while (list.Count > 0)
                {
                    _currentPage++;
                    newEvents = list;
                    list = _invoker.Invoke(new GetEventsByOwnerCommand(_userId, _PAGINATION_NUMBER, _currentPage * _PAGINATION_NUMBER));
                }

                ResetEvents(newEvents);
                _currentPage--;

                if (_currentPage > 0)
                {
                    BeforeEnabled = true;
                }
                NextEnabled = false;
            }
            catch (Exception ex)
            {
                ShowPopup("Could not load events. Please log out and in again.");
                Logging.Info("Loading events failed: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Advances before querying and asks for 21 rows to tell whether yet another page follows.
        /// From page 0, offset 20 returning 21 rows keeps Next enabled and shows rows 20 to 39;
        /// returning 8 rows disables Next and shows those 8.
        /// </summary>
        private void pageNextCommand(object obj)
        {
            try
            {
                _currentPage++;
                var list = new List<SportEventDto>(_invoker.Invoke(new GetEventsByOwnerCommand(_userId, _PAGINATION_NUMBER + 1, _currentPage * _PAGINATION_NUMBER)));

                if (list.Count == 0 || list.Count <= _PAGINATION_NUMBER)
                {
                    NextEnabled = false;
                }

                // GetRange drops the extra probing row, and Math.Min keeps the range valid for
                // short pages.
                ResetEvents(list.GetRange(0, Math.Min(list.Count, _PAGINATION_NUMBER)));
                BeforeEnabled = true;
            }
            catch (Exception ex)
            {
                ShowPopup("Could not load events. Please log out and in again.");
                Logging.Info("Loading events failed: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Steps back one page and fetches exactly 20 rows; Next is re-enabled because the page
        /// just left follows this one.
        /// </summary>
        private void pageBeforeCommand(object obj)
        {
            try
            {
                _currentPage--;
                ResetEvents(_invoker.Invoke(new GetEventsByOwnerCommand(_userId, _PAGINATION_NUMBER, _currentPage * _PAGINATION_NUMBER)));

                if (_currentPage == 0)
                {
                    BeforeEnabled = false;
                }
                NextEnabled = true;
            }
            catch (Exception ex)
            {
                ShowPopup("Could not load events. Please log out and in again.");
                Logging.Info("Loading events failed: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns to offset 0; Next is enabled whatever the number of events.
        /// </summary>
        private void firstPageCommand(object obj)
        {
            try
            {
                ResetEvents(_invoker.Invoke(new GetEventsByOwnerCommand(_userId, _PAGINATION_NUMBER, 0)));
                _currentPage = 0;
                BeforeEnabled = false;
                NextEnabled = true;
            }
            catch (Exception ex)
            {
                ShowPopup("Could not load events. Please log out and in again.");
                Logging.Info("Loading events failed: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Refills the existing collection under the lock instead of replacing it, so the websocket
        /// update and subscription paths never iterate it while it is half filled.
        /// </summary>
        private void ResetEvents(IList<SportEventDto> list)
        {
            lock (_eventLock)
            {
                Events.Clear();
                foreach (var sportEvent in list)
                {
                    Events.Add(sportEvent);
                }
            }
        }

        public void RefreshCOMPorts()
        {
            // Sorted with the default string comparer, so for example COM10 comes before COM3; the
            // placeholder is then put at index 0.
            var portList = SerialCommunicator.GetPorts().OrderBy(p => p).ToList();
            portList.Insert(0, _COM_PORT_SELECT);
            // Each list gets its own collection built from the same items, and the current
            // selections are not changed here.
            COMPorts = new ObservableCollection<string>(portList);
            GAZCOMPorts = new ObservableCollection<string>(portList);
        }

        public void InitCOMPorts()
        {
            RefreshCOMPorts();

            // A missing or empty stored value falls back to the placeholder; the setters then
            // write the chosen value straight back to the registry.
            var selectedCOMPort = RegistryHelper.LoadRegistryValue(RegistryHelper._REGISTRY_KEY, _COM_PORT_REGISTRY_VALUE);
            var selectedGAZCOMPort = RegistryHelper.LoadRegistryValue(RegistryHelper._REGISTRY_KEY, _GAZ_COM_PORT_REGISTRY_VALUE);
            SelectedCOMPort = string.IsNullOrEmpty(selectedCOMPort) ? _COM_PORT_SELECT : selectedCOMPort;
            SelectedGAZCOMPort = string.IsNullOrEmpty(selectedGAZCOMPort) ? _COM_PORT_SELECT : selectedGAZCOMPort;
        }

        internal void SwitchEvent(string eventId)
        {
            _eventCallback.Invoke(eventId, true);
        }

        internal void EventSelected(string eventId)
        {
            _eventCallback.Invoke(eventId, false);
        }

        /// <summary>
        /// Replaces the current page from outside without changing _currentPage or the paging
        /// flags.
        /// </summary>
        public void UpdateEvents(IList<SportEventDto> events)
        {
            ResetEvents(events);
        }

        /// <summary>
        /// Going through the setters also clears both stored registry values.
        /// </summary>
        public void ClearCOMPortSelection()
        {
            SelectedCOMPort = _COM_PORT_SELECT;
            SelectedGAZCOMPort = _COM_PORT_SELECT;
        }

        /// <summary>
        /// Closes the websocket only if InitWebsocket has created it.
        /// </summary>
        public override void Close()
        {
            _eventHandler?.Close();
        }
    }
}
