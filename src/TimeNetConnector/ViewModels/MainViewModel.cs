/*
 * Shell view model for the WPF window. It reads a registry flag to pick the test or live server,
 * starts a TCP listener thread and a server-time websocket, then swaps ContentViewModel between
 * the login, home, trigger, device, competitor, server-time and settings screens. Most screens are
 * cached in a concurrent dictionary keyed by View. Child screens ask for navigation through
 * ViewSwitchRequested, which HandleViewSwitchRequest serves. A successful background login loads
 * the home screen and opens a timing-point websocket. Serial ports open lazily when trigger or
 * device screens are entered, and CloseAllConnections tears everything down.
 */
using Daldemex.TimingUC.Utils;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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
using TimeNetConnector.Properties;
using TimeNetConnector.Util;
using TimeNetConnector.ViewModels.Args;
using TimeNetConnector.Views.Dialogs;

namespace TimeNetConnector.ViewModels
{
    public class MainViewModel : BaseViewModel, INotificationHandler
    {
        /// <summary>
        /// Shown on the login screen when the REST login throws BadCredentialsException.
        /// </summary>
        private static readonly string _LOGIN_ERROR = "Invalid credentials";

        /// <summary>
        /// Static and public, so it can be read without an instance. It is set from the registry at
        /// construction and changed by the test-system toggle.
        /// </summary>
        public static bool IsDev { get; set; }

        /// <summary>
        /// Cache of open screens. Close keeps the LOGIN, SETTINGS and HOME entries and drops the
        /// rest. EventReceived forwards event updates to every entry.
        /// </summary>
        private readonly ConcurrentDictionary<View, BaseViewModel> _views;

        /// <summary>
        /// Replaced when the test-system toggle changes, so screens built afterwards talk to the
        /// new server. Screens built earlier keep the reference they were given.
        /// </summary>
        private RestInvoker _restInvoker;
        /// <summary>
        /// Listener started on its own thread in InitCommunicators and stopped in
        /// CloseAllConnections.
        /// </summary>
        private TcpCommunicator _tcpServer;
        /// <summary>
        /// Serial link at 9600 baud, 8N1, for the main COM port. InitSerialCommunicator rebuilds it
        /// when the selected port changes or the link is no longer running.
        /// </summary>
        private SerialCommunicator _serialComAscii;
        /// <summary>
        /// Second serial link at 2400 baud, 8N1. It is created in InitTriggerView only for a port
        /// name starting with COM that differs from the active one.
        /// </summary>
        private SerialCommunicator _serialComGAZ;

        /// <summary>
        /// Set from the login reply and cleared on logout. It is used for the timing-point
        /// subscription and for REST queries.
        /// </summary>
        private string _currentUserId;
        /// <summary>
        /// Event whose websocket updates are subscribed. It defaults to the first event on the home
        /// screen and changes through EventSelectedCallback.
        /// </summary>
        private string _currentEvent;

        /// <summary>
        /// When true, each successful login stores the credentials. It is set by the stay-logged-in
        /// toggle.
        /// </summary>
        private bool _saveCredentials = false;
        /// <summary>
        /// Called when the update dialog returns true, so the window closes.
        /// </summary>
        private readonly Action _closeWindow;

        /// <summary>
        /// Per-event socket, rebuilt when another event is chosen or the previous socket was
        /// closed.
        /// </summary>
        private WebsocketHandler<SportEventDetailDto> _eventHandler;
        private WebsocketHandler<ServerTimeDto> _serverTimeHandler;
        /// <summary>
        /// A new instance is created on each login and closed on logout.
        /// </summary>
        private WebsocketHandler<TimingPointBalanceDto> _tpHandler;
        /// <summary>
        /// Held apart from the cache, because ContentViewModel closes it as soon as another screen
        /// is shown.
        /// </summary>
        private ServerTimeViewModel _serverTimeView;

        #region commands
        public ICommand Login { get; set; }
        public ICommand Logout { get; set; }
        public ICommand TriggerTable { get; set; }
        public ICommand ServerTime { get; set; }
        public ICommand Home { get; set; }
        public ICommand EventTriggers { get; set; }
        public ICommand DeviceTriggers { get; set; }
        public ICommand Devices { get; set; }
        public ICommand RefreshEvents { get; set; }
        public ICommand OpenSettings { get; set; }
        public ICommand ClearCOMPorts { get; set; }
        public ICommand TestSystem { get; set; }
        public ICommand StayLoggedIn { get; set; }
        public ICommand Update { get; set; }
        public ICommand ShowCompetitors { get; set; }
        public ICommand ExcelImport { get; set; }
        #endregion

        #region ViewModels
        private BaseViewModel _contentViewModel;
        public BaseViewModel ContentViewModel
        {
            get => _contentViewModel;
            // Showing any screen other than the current server-time view closes and forgets that
            // view. Setting the same server-time view again leaves it open.
            set
            {
                if (value != _serverTimeView)
                {
                    _serverTimeView?.Close();
                    _serverTimeView = null;
                }
                _contentViewModel = value;
                RaisePropertyChangedEvent("ContentViewModel");
            }
        }

        private StatusBarViewModel _statusViewModel;
        public StatusBarViewModel StatusViewModel
        {
            get => _statusViewModel;
            set
            {
                _statusViewModel = value;
                RaisePropertyChangedEvent("StatusViewModel");
            }
        }

        private bool _mainBarEnabled;
        /// <summary>
        /// Enabled after login by InitEvents. It is disabled on logout and when the home screen
        /// lists no events.
        /// </summary>
        public bool MainBarEnabled
        {
            get => _mainBarEnabled;
            set
            {
                _mainBarEnabled = value;
                RaisePropertyChangedEvent("MainBarEnabled");
            }
        }

        private bool _swUpdateEnabled;
        public bool SoftwareUpdateEnabled
        {
            get => _swUpdateEnabled;
            set
            {
                _swUpdateEnabled = value;
                RaisePropertyChangedEvent("SoftwareUpdateEnabled");
            }
        }

        private int _timingPoints;
        /// <summary>
        /// Loaded by REST right after login, then updated from the websocket. It is reset to 0 on
        /// logout.
        /// </summary>
        public int TimingPoints
        {
            get => _timingPoints;
            set
            {
                _timingPoints = value;
                RaisePropertyChangedEvent("TimingPoints");
            }
        }

        private bool _popupEnabled;
        /// <summary>
        /// Also raised during login when the request takes longer than 500 ms, so the loading
        /// indicator is visible.
        /// </summary>
        public bool PopupEnabled
        {
            get => _popupEnabled;
            set
            {
                _popupEnabled = value;
                RaisePropertyChangedEvent("PopupEnabled");
            }
        }

        private Visibility _loadingVisibility;
        /// <summary>
        /// Shown only when a login request is still running after 500 ms. It is hidden on success
        /// or error.
        /// </summary>
        public Visibility LoadingVisibility
        {
            get => _loadingVisibility;
            set
            {
                _loadingVisibility = value;
                RaisePropertyChangedEvent("LoadingVisibility");
            }
        }

        private string _popupText;
        public string PopupText
        {
            get => _popupText;
            set
            {
                _popupText = value;
                RaisePropertyChangedEvent("PopupText");
            }
        }

        /// <summary>
        /// Carries short notices such as websocket reconnects and messages from Notify. It is
        /// created last in the constructor.
        /// </summary>
        public SnackbarMessageQueue MessageQueue { get; set; }
        #endregion

        /// <summary>
        /// The order matters. The view cache and the login screen must exist before
        /// InitCredentials, which casts ContentViewModel to LoginViewModel and may start an
        /// automatic login.
        /// </summary>
        public MainViewModel(Action closeCallback)
        {
            this._closeWindow = closeCallback;
            var isDevMode = RegistryHelper.LoadRegistryValueDword(RegistryHelper._REGISTRY_KEY, RegistryHelper._SERVER_REGISTRY_VALUE);
            // A stored DWORD of 1 selects the test server. A missing value or any other number
            // selects the live server.
            IsDev = isDevMode.HasValue && isDevMode.Value == 1;

            _restInvoker = new RestInvoker(IsDev);
            _views = new ConcurrentDictionary<View, BaseViewModel>();

            InitCommands();
            InitCommunicators();
            InitViewModels();
            InitCredentials();
            InitWebsockets();
            InitSnackbar();
        }

        /// <summary>
        /// Only the server-time socket opens at startup. The event and timing-point sockets need an
        /// event or user id and are opened later.
        /// </summary>
        private void InitWebsockets()
        {
            _serverTimeHandler = new ServerTimerHandler(IsDev, "/devices/websocket");
            _serverTimeHandler.ConnectionReconnected += ServerConnectionReconnected;
            _serverTimeHandler.ConnectionEstablished += ServerTimeConnectionEstablished;
            _serverTimeHandler.Connect();
        }

        private void ServerTimeConnectionEstablished()
        {
            // The entity handler is attached only once the connection exists, and then the topic
            // is subscribed.
            _serverTimeHandler.EntityReceived += ServerTimeEntityReceived;
            _serverTimeHandler.SubscribeTopic();
        }

        /// <summary>
        /// Received server times are only written to the console.
        /// </summary>
        private void ServerTimeEntityReceived(EntityReceivedArgs<ServerTimeDto> args)
        {
            Console.WriteLine(args.Entity);
        }

        /// <summary>
        /// Repeats the per-user subscription after the socket reconnects.
        /// </summary>
        private void TimingPointsConnectionReconnected()
        {
            _tpHandler.SubscribeById(_currentUserId);
        }

        private void TimingPointConnectionEstablished()
        {
            _tpHandler.SubscribeById(_currentUserId);
            _tpHandler.EntityReceived += TimingPointUpdateReceived;
        }

        /// <summary>
        /// BeginInvoke queues the assignment on the UI dispatcher without making the websocket
        /// callback wait for it.
        /// </summary>
        private void TimingPointUpdateReceived(EntityReceivedArgs<TimingPointBalanceDto> args)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TimingPoints = args.Entity.Balance;
            }));
        }


        private void ServerConnectionReconnected()
        {
            MessageQueue.Enqueue("Websocket reconnected");
        }

        private void ConnectionFailure(Exception ex)
        {
            MessageQueue.Enqueue("Websocket connection failed. Trying to reconnect...");
        }

        private void InitSnackbar()
        {
            MessageQueue = new SnackbarMessageQueue();
        }

        /// <summary>
        /// Start runs on a new thread, so the constructor does not wait on the listener.
        /// </summary>
        private void InitCommunicators()
        {
            _tcpServer = new TcpCommunicator();
            new Thread(() =>
            {
                _tcpServer.Start();
            }).Start();
        }

        /// <summary>
        /// Each command forwards its binding parameter to a private handler; several handlers cast
        /// that parameter, so the bound type matters.
        /// </summary>
        private void InitCommands()
        {
            Login = new BaseCommand(LoginCallbackCommand);
            Logout = new BaseCommand(LogoutCommand);
            Home = new BaseCommand(HomeCommand);
            EventTriggers = new BaseCommand(EventTriggersCommand);
            DeviceTriggers = new BaseCommand(DeviceTriggersCommand);
            Devices = new BaseCommand(DevicesCommand);
            RefreshEvents = new BaseCommand(RefreshEventsCommand);
            OpenSettings = new BaseCommand(OpenSettingsCommand);
            ClearCOMPorts = new BaseCommand(ClearComPortsCommand);
            TestSystem = new BaseCommand(UseTestSystemCommand);
            StayLoggedIn = new BaseCommand(StayLoggedInCommand);
            Update = new BaseCommand(SoftwareUpdateCommand);
            ShowCompetitors = new BaseCommand(ShowCompetitorsCommand);
            ExcelImport = new BaseCommand(ExcelImportCommand);
            ServerTime = new BaseCommand(ServerTimeCommand);
        }

        /// <summary>
        /// The parameter is expected to map registration fields to include flags; any other type
        /// becomes null through the cast. Imported competitors are routed to the current
        /// CompetitorViewModel, so this must run while the competitor screen is shown.
        /// </summary>
        private void ExcelImportCommand(object columns)
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "Excel Files|*.xls;*.xlsx;"
            };

            var dialogResult = fileDialog.ShowDialog();
            if (dialogResult == true)
            {
                var filePath = Path.GetFullPath(fileDialog.FileName);

                var importModel = new CompetitorImportViewModel(columns as IDictionary<RegistrationFieldDto, bool>, filePath, this);
                importModel.ViewSwitchRequested += HandleViewSwitchRequest;
                importModel.OnCompetitorsAdded += (ContentViewModel as CompetitorViewModel).AddCompetitors;
                // Replaces any earlier import entry in the cache.
                _views.AddOrUpdate(View.COMPETITOR_IMPORT, importModel, (key, oldValue) => importModel);
                ContentViewModel = importModel;
            }
        }

        /// <summary>
        /// Builds a new competitor screen for the SportEventDetailDto passed as the parameter.
        /// </summary>
        private void ShowCompetitorsCommand(object obj)
        {
            var eventDetail = obj as SportEventDetailDto;
            var competitorViewModel = new CompetitorViewModel(_restInvoker, eventDetail);
            competitorViewModel.ViewSwitchRequested += HandleViewSwitchRequest;
            // A competitor screen already in the cache is detached from navigation and closed
            // before the new one replaces it.
            _views.AddOrUpdate(View.COMPETITOR, competitorViewModel, (key, oldValue) => { UnregisterEvents(oldValue); oldValue.Close(); return competitorViewModel; });
            ContentViewModel = _views[View.COMPETITOR];
        }

        /// <summary>
        /// args.Current names the requesting screen and args.Destination the target. Cache lookups
        /// through the indexer throw KeyNotFoundException when a key is absent, so each case relies
        /// on the keys it reads being present.
        /// </summary>
        private void HandleViewSwitchRequest(ViewSwitchArgs args)
        {
            switch (args.Destination)
            {
                // Reuses the cached trigger screen: it loads fresh event detail for args.Id, then
                // detaches and closes the requesting screen before switching.
                case View.TRIGGER:
                    (_views[args.Destination] as TriggerViewModel).Event = GetEventDetail(args.Id);
                    UnregisterEvents(_views[args.Current]);
                    _views[args.Current].Close();
                    ContentViewModel = _views[args.Destination];
                    break;
                case View.COMPETITOR:
                    // Only a return from the import screen is handled, and only when both screens
                    // are cached. Both delegates added in ExcelImportCommand are removed, then the
                    // import screen is closed and dropped. Requests from other screens fall
                    // through with no change.
                    if (args.Current == View.COMPETITOR_IMPORT && _views.ContainsKey(View.COMPETITOR_IMPORT) && _views.ContainsKey(View.COMPETITOR))
                    {
                        (_views[View.COMPETITOR_IMPORT] as CompetitorImportViewModel).OnCompetitorsAdded -= (_views[View.COMPETITOR] as CompetitorViewModel).AddCompetitors;
                        (_views[View.COMPETITOR_IMPORT] as CompetitorImportViewModel).ViewSwitchRequested -= HandleViewSwitchRequest;
                        _views[args.Current].Close();
                        if (!_views.TryRemove(args.Current, out var _))
                        {
                            Logging.Info("Could not remove view from view table.");
                        }
                        ContentViewModel = _views[args.Destination];
                    }

                    break;
                case View.SIMPLE_TRIGGER:
                    // Opens the serial port chosen on the home screen first, because the simple
                    // trigger table is built with the ASCII link and the device list from
                    // args.Data.
                    InitSerialCommunicator((_views[View.HOME] as HomeViewModel).SelectedCOMPort);

                    UnregisterEvents(_views[args.Current]);
                    var simpleTriggerView = new SimpleTriggerTableViewModel(_tcpServer, _serialComAscii, _restInvoker, this, args.Data as List<DeviceDto>, _currentUserId);
                    // An earlier simple-trigger screen is closed when replaced.
                    _views.AddOrUpdate(View.SIMPLE_TRIGGER, simpleTriggerView, (key, oldValue) => { oldValue.Close(); return simpleTriggerView; });
                    ContentViewModel = _views[args.Destination];
                    break;
                case View.HOME:
                    // Goes through HomeCommand, which also closes the event websocket.
                    HomeCommand(null);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Removes only this class's navigation handler; other subscribers stay attached.
        /// </summary>
        private void UnregisterEvents(BaseViewModel model)
        {
            model.ViewSwitchRequested -= HandleViewSwitchRequest;
        }

        private void SoftwareUpdateCommand(object obj)
        {
            // Runs synchronously on the UI dispatcher, because the update check shows a dialog. A
            // true result closes the window through the callback. False, null or an exception
            // keeps the app running, and an exception is only logged.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    var result = new SoftwareUpdate.SoftwareUpdateService(new SoftwareUpdate.SoftwareUpdateServiceSettings(Settings.Default.ProductId))
                    {
                        CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version
                    }.CheckForUpdatesAndShowDialog();
                    if (result.HasValue && result.Value)
                    {
                        _closeWindow();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("Manual software update failed - " + ex);
                }
            }));
        }

        /// <summary>
        /// The parameter must be a boxed bool. Unticking deletes stored credentials at once, while
        /// ticking only takes effect at the next successful login.
        /// </summary>
        private void StayLoggedInCommand(object obj)
        {
            _saveCredentials = (bool)obj;
            if (!_saveCredentials)
            {
                CredentialManager.DeleteCredentials();
            }
        }

        /// <summary>
        /// The parameter must be a boxed bool. The choice is saved to the registry as 1 or 0 for
        /// the next start, and a new RestInvoker is used at once. Websockets already open keep the
        /// server they were built with.
        /// </summary>
        private void UseTestSystemCommand(object obj)
        {
            IsDev = (bool)obj;
            _restInvoker = new RestInvoker(IsDev);
            RegistryHelper.SaveRegistryValueDword(RegistryHelper._REGISTRY_KEY, RegistryHelper._SERVER_REGISTRY_VALUE, IsDev ? 1 : 0);
        }

        private void ClearComPortsCommand(object obj)
        {
            (_views[View.HOME] as HomeViewModel).ClearCOMPortSelection();
        }

        /// <summary>
        /// Runs only when credentials are stored; NoStoredCredentialsException means none were
        /// saved and leaves the login screen in place. It relies on InitViewModels having made the
        /// login screen the current content.
        /// </summary>
        private void InitCredentials()
        {
            try
            {
                var creds = CredentialManager.RetrieveCredentials();
                (ContentViewModel as LoginViewModel).StayLoggedIn = true;
                // Content is blanked while the automatic login runs; LoginAsync puts the login
                // screen back if that login fails.
                ContentViewModel = null;
                LoginAsync(creds.GetUsername(), creds.GetPassword());
            }
            catch (NoStoredCredentialsException)
            {

            }
        }

        /// <summary>
        /// The login screen becomes both the cached LOGIN entry and the first content. Its
        /// TestSystem flag mirrors the value read from the registry.
        /// </summary>
        private void InitViewModels()
        {
            var loginView = new LoginViewModel(LoginCallbackCommand);
            var statusViewModel = new StatusBarViewModel(Assembly.GetExecutingAssembly().GetName().Version.ToString(), Visibility.Collapsed);
            SoftwareUpdateEnabled = true;
            _views.AddOrUpdate(View.LOGIN, loginView, (key, oldValue) => loginView);
            ContentViewModel = loginView;
            (ContentViewModel as LoginViewModel).TestSystem = IsDev;
            StatusViewModel = statusViewModel;
        }

        /// <summary>
        /// UpdateUsername("") makes logout visible, so it is hidden again right after. A fresh
        /// login screen replaces the cached one, so no earlier input remains. The user id, balance
        /// and stored credentials are then cleared.
        /// </summary>
        private void LogoutCommand(object obj)
        {
            UpdateUsername("");
            _tpHandler.Close();
            _eventHandler?.Close();
            StatusViewModel.LogoutVisibility = Visibility.Hidden;
            Close();
            var loginView = new LoginViewModel(LoginCallbackCommand);
            _views.AddOrUpdate(View.LOGIN, loginView, (key, oldValue) => loginView);
            MainBarEnabled = false;
            ContentViewModel = _views[View.LOGIN];
            (ContentViewModel as LoginViewModel).TestSystem = IsDev;
            _currentUserId = null;
            TimingPoints = 0;
            CredentialManager.DeleteCredentials();
        }

        /// <summary>
        /// Clears any old error first; UpdateLoginError also puts the login screen back as content.
        /// </summary>
        private void LoginCallbackCommand(object obj)
        {
            var loginViewModel = _views[View.LOGIN] as LoginViewModel;
            UpdateLoginError();
            var username = loginViewModel.Email;
            var password = loginViewModel.Password;
            LoginAsync(username, password);
        }

        /// <summary>
        /// The REST call runs in a Task inside a BackgroundWorker. The worker waits 500 ms and
        /// shows the popup and loading indicator only if the call is still running. For example, a
        /// reply after 200 ms shows nothing, while one after 2 s shows the spinner from 500 ms on.
        /// RunWorkerCompleted then branches on userDetails.
        /// </summary>
        private void LoginAsync(string username, string password)
        {
            ClearPopupMessage();

            // Null values come from stored credentials that could not be read.
            if (username == null || password == null)
            {
                UpdateLoginError("Could not read stored credentials", Visibility.Visible);
                return;
            }

            // Captured by both lambdas. It is written inside the task and read in
            // RunWorkerCompleted after the worker has finished, and it stays null on any failure.
            UserDto userDetails = null;
            var worker = new BackgroundWorker();
            worker.DoWork += (o, ea) =>
            {
                var workTask = new Task(() =>
                {
                    try
                    {
                        userDetails = _restInvoker.Invoke(new LoginCommand(username, password));
                    }
                    catch (BadCredentialsException)
                    {
                        // Hides the loading state and shows the credential error on the login
                        // screen.
                        HandleFailedLogin();
                    }
                    catch (Exception e)
                    {
                        // Any other failure is treated as a connection problem and reported in the
                        // popup.
                        Logging.Error(e.Message);
                        LoadingVisibility = Visibility.Hidden;
                        ShowPopup("Connection problems." + Environment.NewLine + "Please check your internet connection or try again later.");
                    }
                });
                workTask.Start();
                // Wait(500) returns false on timeout instead of throwing; the later Wait blocks
                // until the request ends, so DoWork finishes only after it.
                workTask.Wait(500);
                if (!workTask.IsCompleted)
                {
                    PopupEnabled = true;
                    LoadingVisibility = Visibility.Visible;
                }
                workTask.Wait();
            };
            // BackgroundWorker raises this on the synchronization context that started it, which
            // is the UI thread when login comes from a command.
            worker.RunWorkerCompleted += (o, ea) =>
            {
                if (userDetails != null)
                {
                    LoadingVisibility = Visibility.Hidden;
                    // Credentials are stored only when stay-logged-in is on; a failed store is
                    // logged and the login still goes ahead.
                    if (_saveCredentials && !CredentialManager.StoreCredentials(new CredentialManager.Credentials(username, password)))
                    {
                        Logging.Warn("Could not store the credentials to stay logged in.");
                    }
                    // The user id must be set before UpdateTimingPoints and InitTPWebsocket, which
                    // both use it. InitHomeView then replaces the login content.
                    _currentUserId = userDetails.Id;
                    UpdateUsername(username);
                    UpdateTimingPoints(_currentUserId);
                    PopupEnabled = false;
                    InitEvents();
                    InitHomeView();
                    InitTPWebsocket();
                }
                else
                {
                    // Any failure returns to the login screen; an error text or popup set by the
                    // task stays visible.
                    ContentViewModel = _views[View.LOGIN];
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Created anew on each login. It subscribes with the user id once connected and again
        /// after each reconnect.
        /// </summary>
        private void InitTPWebsocket()
        {
            _tpHandler = new TimingPointBalanceHandler(IsDev, "/devices/websocket");
            _tpHandler.ConnectionEstablished += TimingPointConnectionEstablished;
            _tpHandler.ConnectionReconnected += TimingPointsConnectionReconnected;
            _tpHandler.Connect();
        }

        /// <summary>
        /// Synchronous REST call. On any error the previous balance stays and a warning is logged.
        /// </summary>
        private void UpdateTimingPoints(string id)
        {
            try
            {
                TimingPoints = _restInvoker.Invoke<int>(new GetTimingPointsCommand(id));
            }
            catch (Exception)
            {
                Logging.Warn("Could not update timing point balance.");
            }
        }

        private void HandleFailedLogin()
        {
            LoadingVisibility = Visibility.Hidden;
            PopupEnabled = false;
            Logging.Info("Failed login attempt.");
            UpdateLoginError(_LOGIN_ERROR, Visibility.Visible);
        }

        private void ClearPopupMessage()
        {
            PopupText = "";
        }

        /// <summary>
        /// Close first closes the cached screens and drops all but login, settings and home. A
        /// WebException while building home shows a popup and leaves the content unchanged.
        /// Otherwise home is cached, leftover event-bound screens are removed and closed, and the
        /// first event becomes current.
        /// </summary>
        private void InitHomeView()
        {
            Close();
            HomeViewModel homeView = null;
            try
            {
                homeView = new HomeViewModel(_currentUserId, _restInvoker, EventSelectedCallback);
            }
            catch (WebException e)
            {
                Logging.Error(e.Message ?? "");
                ShowPopup("Server connection could not be establishen. Please try again later.");
                return;
            }


            ContentViewModel = homeView;
            Logging.Trace("Changed main content to home view");
            // The update lambda reads ContentViewModel, which equals homeView at this point.
            _views.AddOrUpdate(View.HOME, ContentViewModel, (key, oldValue) => ContentViewModel);

            // Removes and closes each cached screen that could still show an earlier event.
            if (_views.TryRemove(View.TRIGGER, out var oldTriggerView))
            {
                oldTriggerView.Close();
            }
            if (_views.TryRemove(View.ASCII_TRIGGER, out var oldDaldemexView))
            {
                oldDaldemexView.Close();
            }
            if (_views.TryRemove(View.COMPETITOR, out var oldCompetitorView))
            {
                oldCompetitorView.Close();
            }
            if (_views.TryRemove(View.COMPETITOR_IMPORT, out var oldCompetitorImport))
            {
                oldCompetitorImport.Close();
            }
            if (_views.TryRemove(View.SIMPLE_TRIGGER, out var oldSimpleView))
            {
                oldSimpleView.Close();
            }

            // With no events the main bar is turned off and _currentEvent keeps its previous
            // value.
            if (homeView.Events == null || homeView.Events.Count == 0)
            {
                MainBarEnabled = false;
                return;
            }
            // Only records the default event; its websocket opens later through
            // EventSelectedCallback.
            _currentEvent = (ContentViewModel as HomeViewModel).Events[0].Id;
        }

        private void ShowPopup(string message)
        {
            PopupText = message;
            PopupEnabled = true;
        }

        /// <summary>
        /// A new socket is built only when none exists, the old one is closed, or a different event
        /// is chosen. For example, picking event A twice connects once, while then picking B closes
        /// A's socket and opens a new one. switchView then opens the trigger screen.
        /// </summary>
        private void EventSelectedCallback(string eventId, bool switchView)
        {
            if (_eventHandler == null || _eventHandler.IsClosed() || _currentEvent != eventId)
            {
                _currentEvent = eventId;

                _eventHandler?.Close();
                _eventHandler = new SportEventHandler(IsDev, "/devices/websocket");

                _eventHandler.ConnectionEstablished += EventEstablished;
                _eventHandler.ConnectionReconnected += ConnectionReconnected;

                _eventHandler.Connect();
            }
            
            if (switchView)
            {
                InitTriggerView();
            }

        }

        /// <summary>
        /// Repeats the subscription for the current event after a reconnect and tells the user.
        /// </summary>
        private void ConnectionReconnected()
        {
            _eventHandler.SubscribeById(_currentEvent);
            MessageQueue.Enqueue("Websocket reconnected.");
        }

        /// <summary>
        /// Handlers are attached only after connecting. It subscribes both to individual replies
        /// and to updates for the current event.
        /// </summary>
        private void EventEstablished()
        {
            _eventHandler.EntityReceived += EventReceived;
            _eventHandler.IndividualEntityReceived += IndividualEventReceived;
            _eventHandler.SubscribeForIndividualReplies();
            _eventHandler.SubscribeById(_currentEvent);
        }

        /// <summary>
        /// Individual replies are only written to the console.
        /// </summary>
        private void IndividualEventReceived(EntityReceivedArgs<SportEventDetailDto> args)
        {
            Console.WriteLine("test");
        }

        /// <summary>
        /// Forwards each event update to every cached screen, whichever is shown.
        /// </summary>
        private void EventReceived(EntityReceivedArgs<SportEventDetailDto> args)
        {
            foreach (var view in _views)
            {
                view.Value.EventChanged(args.Entity);
            }
        }

        /// <summary>
        /// Only enables the main bar.
        /// </summary>
        private void InitEvents()
        {
            MainBarEnabled = true;
        }

        /// <summary>
        /// Closing the event socket first means the next event selection always opens a new
        /// connection.
        /// </summary>
        private void HomeCommand(object obj)
        {
            _eventHandler?.Close();
            InitHomeView();
        }

        /// <summary>
        /// Needs a cached home screen for the port choices and returns silently without one. It
        /// opens the ASCII port and then the GAZ port if one is chosen. A GAZ failure only shows a
        /// popup, and the trigger screen still opens when the event detail loads.
        /// </summary>
        private void InitTriggerView()
        {
            if (!_views.ContainsKey(View.HOME))
            {
                return;
            }
            HomeViewModel homeView = _views[View.HOME] as HomeViewModel;
            InitSerialCommunicator(homeView.SelectedCOMPort);
            try
            {
                var gazCom = homeView.SelectedGAZCOMPort;
                if (gazCom != null && gazCom.StartsWith("COM"))
                {
                    // Keeps the existing GAZ link when the same port is still selected.
                    if (_serialComGAZ == null || gazCom != _serialComGAZ.GetActivePort())
                    {
                        _serialComGAZ = new SerialCommunicator(homeView.SelectedGAZCOMPort, 2400, Parity.None, 8,
                            StopBits.One);
                    }
                }

                // The status bar shows the selected GAZ port name whenever a GAZ link object
                // exists.
                if (_serialComGAZ != null)
                {
                    StatusViewModel.SelectedGAZPort = homeView.SelectedGAZCOMPort;
                }
            }
            catch (Exception e)
            {
                ShowPopup("GAZ-COM-Port connection could not be established." + Environment.NewLine + e.Message);
                Logging.Error("GAZ-COM-Port connection failed: " + e.Message);
            }

            // Fresh detail from REST; it is null when the call failed.
            var selectedEvent = GetEventDetail(_currentEvent);
            if (selectedEvent != null)
            {
                var triggerView = new TriggerViewModel(selectedEvent, _tcpServer, _serialComAscii, _restInvoker, this, _serialComGAZ);
                _views.AddOrUpdate(View.TRIGGER, triggerView, (key, oldValue) => { oldValue.Close(); return triggerView; });
                ContentViewModel = triggerView;
                // Home is closed but stays in the cache, so later commands can still read its port
                // choices.
                homeView.Close();
            }
            else
            {
                ShowPopup("Could not load event.");
            }
        }

        private void EventTriggersCommand(object obj)
        {
            InitTriggerView();
        }

        /// <summary>
        /// Opens the ASCII trigger screen for the current event. It needs the home entry in the
        /// cache, because the indexer throws when the key is absent.
        /// </summary>
        private void DeviceTriggersCommand(object obj)
        {
            var homeView = _views[View.HOME] as HomeViewModel;
            InitSerialCommunicator(homeView.SelectedCOMPort);
            var selectedEvent = GetEventDetail(_currentEvent);
            if (selectedEvent != null)
            {
                var triggerView = new DaldemexAsciiTriggerViewModel(IsDev, selectedEvent);
                // An earlier ASCII trigger screen is closed when replaced.
                _views.AddOrUpdate(View.ASCII_TRIGGER, triggerView, (key, oldValue) => { oldValue.Close(); return triggerView; });
                ContentViewModel = triggerView;
            }
            else
            {
                ShowPopup("Could not load event.");
            }
        }

        /// <summary>
        /// Any REST error is logged and turned into null, so callers test for null rather than
        /// catching.
        /// </summary>
        private SportEventDetailDto GetEventDetail(string eventId)
        {
            try
            {
                return _restInvoker.Invoke<SportEventDetailDto>(new GetEventDetailCommand(eventId));
            }
            catch (Exception e)
            {
                Logging.Error("Could not load event " + eventId + ". " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Only names starting with COM are opened. The link is rebuilt when none exists, it
        /// stopped, or another port is chosen. For example, with COM3 active, choosing COM5 stops
        /// COM3 and starts COM5, while choosing COM3 again keeps it.
        /// </summary>
        private void InitSerialCommunicator(string port)
        {
            if (port != null && port.StartsWith("COM"))
            {
                if (_serialComAscii == null || !_serialComAscii.IsRunning() || port != _serialComAscii.GetActivePort())
                {
                    try
                    {
                        // The previous port is stopped before the new link is built.
                        _serialComAscii?.Stop();
                        _serialComAscii = new SerialCommunicator(port, 9600, Parity.None, 8, StopBits.One);
                        // Start runs on a pool thread, so a slow open does not block the caller; a
                        // failure there shows the popup from that thread.
                        Task.Run(() =>
                        {
                            try
                            {
                                _serialComAscii.Start();
                            }
                            catch (Exception e)
                            {
                                ShowPopup("COM-Port connection could not be established.");
                                Logging.Error("COM-Port connection failed: " + e.Message);
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        Logging.Error("COM-Port error occured: " + e.Message);

                        // Only I/O and access errors get a popup; other exceptions are just
                        // logged.
                        if (e is IOException || e is UnauthorizedAccessException)
                        {
                            ShowPopup("COM-Port connection could not be established.");
                            Logging.Error("COM-Port connection failed: " + e.Message);
                        }
                    }
                }
            }
            // The status bar gets the requested port whenever a link object exists, even if its
            // start later fails.
            if (_serialComAscii != null)
            {
                StatusViewModel.SelectedCOMPort = port;
            }
        }

        private void DevicesCommand(object obj)
        {
            // Close first drops transient screens, then the serial port is made ready for device
            // work.
            Close();
            InitSerialCommunicator((_views[View.HOME] as HomeViewModel).SelectedCOMPort);
            var deviceView = new DeviceViewModel(_currentUserId, _restInvoker);
            // Navigation requests from the device screen are routed back into
            // HandleViewSwitchRequest.
            deviceView.ViewSwitchRequested += HandleViewSwitchRequest;
            _views.AddOrUpdate(View.DEVICE, deviceView, (key, oldValue) => deviceView);
            ContentViewModel = deviceView;
        }

        /// <summary>
        /// Always builds a new server-time screen after closing the previous one.
        /// </summary>
        private void ServerTimeCommand(object obj)
        {
            _serverTimeView?.Close();
            _serverTimeView = new ServerTimeViewModel(IsDev);
            ContentViewModel = _serverTimeView;
        }

        /// <summary>
        /// The settings screen is never cached, so each opening builds a new one.
        /// </summary>
        private void OpenSettingsCommand(object obj)
        {
            BaseViewModel view = new SettingsViewModel(this);
            view.ViewSwitchRequested += HandleViewSwitchRequest;
            ContentViewModel = view;
        }

        private void RefreshEventsCommand(object obj)
        {
            // Acts only while home is shown. It fetches the current user's events with fixed query
            // arguments and hands them to the home screen, and errors show a popup.
            if (ContentViewModel is HomeViewModel)
            {
                try
                {
                    var events = _restInvoker.Invoke<IList<SportEventDto>>(new GetEventsByOwnerCommand(_currentUserId, 10, 0, 0, ""));
                    (ContentViewModel as HomeViewModel).UpdateEvents(events);
                }
                catch (Exception e)
                {
                    Logging.Error("Could not load events. " + e.Message);
                    ShowPopup("Could not load events.");
                }
            }
        }

        private void UpdateUsername(string username)
        {
            // Also shows the logout control; LogoutCommand hides it again after clearing the name.
            StatusViewModel.Username = username;
            StatusViewModel.LogoutVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The defaults clear and hide the error. It also makes login the current content, which
        /// closes any server-time view.
        /// </summary>
        private void UpdateLoginError(string message = "", Visibility visibility = Visibility.Hidden)
        {
            var loginView = _views[View.LOGIN] as LoginViewModel;
            loginView.LoginErrorMessage = message;
            loginView.LoginErrorVisibility = visibility;
            ContentViewModel = loginView;
        }

        /// <summary>
        /// Shutdown order: the sockets, the TCP listener and the ASCII port stop first; after a 100
        /// ms pause the screens are closed and the GAZ port is closed last.
        /// </summary>
        public void CloseAllConnections()
        {
            _eventHandler?.Close();
            _tpHandler?.Close();
            _serverTimeHandler?.Close();
            _tcpServer?.Stop();
            _serialComAscii?.Stop();
            Thread.Sleep(100);
            Close();
            _serialComGAZ?.Close();
        }

        /// <summary>
        /// Calls Close on every cached screen but keeps the LOGIN, SETTINGS and HOME entries so
        /// they can be shown again. For example, with LOGIN, HOME and TRIGGER cached, all three are
        /// closed and only TRIGGER is removed, getting a second Close. Status-bar port names are
        /// cleared.
        /// </summary>
        public override void Close()
        {
            IList<View> removedViews = new List<View>();
            foreach (var view in _views)
            {
                view.Value.Close();
                if (view.Key != View.LOGIN && view.Key != View.SETTINGS && view.Key != View.HOME)
                {
                    removedViews.Add(view.Key);
                }
            }
            foreach (var key in removedViews)
            {
                if (!_views.TryRemove(key, out var tmpView))
                {
                    Logging.Info("Could not remove view from view table.");
                }
                tmpView?.Close();
            }
            _serverTimeView?.Close();
            StatusViewModel.SelectedCOMPort = null;
            StatusViewModel.SelectedGAZPort = null;
        }

        /// <summary>
        /// Lets code that holds this instance as an INotificationHandler post messages to the
        /// snackbar.
        /// </summary>
        public void Notify(string message)
        {
            MessageQueue.Enqueue(message);
        }
    }
}
