/*
 * Main window that, while being built, checks for another running copy and asks the application to
 * shut down if one exists, checks registry settings, and then sets a MainViewModel as data
 * context. The view model receives CloseWindow as a callback, so it can close this window itself.
 * After the window loads, the update check is queued on the dispatcher. On closing, settings are
 * saved and the view model's connections are closed, with any failure logged.
 */
using Daldemex.TimingUC.Utils;
using SoftwareUpdate;
using SoftwareUpdate.UserInterface;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using TimeNetConnector.ViewModels;

namespace TimeNetConnector
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private const string _PROCESS_NAME = "TimeNetConnector";

        public MainWindow()
        {
            this.InitializeComponent();
            
            CheckRunningProcesses();
            
            this.CheckProperties();
            
            this.DataContext = new MainViewModel(new Action(this.CloseWindow));

            Logging.Info("Initial data context set.");
            
        }

        private void CheckProperties()
        {
            SettingsViewModel.CheckRegistryValues();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitSoftwareUpdate();
        }

        private void InitSoftwareUpdate()
        {
            // BeginInvoke queues the work instead of running it inside the Loaded handler, so
            // update setup waits until the dispatcher reaches it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var softwareUpdateService = new SoftwareUpdateService(new SoftwareUpdateServiceSettings(Properties.Settings.Default.ProductId)
                    {
                        AutomaticallyCheckForUpdates = TimeSpan.FromDays(1),
                    });
                    // The running assembly's version is given to the service as the version for
                    // update checks.
                    softwareUpdateService.CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    softwareUpdateService.AutomaticallyCheckForUpdatesAndShowDialog((Action<EmbeddedUpdateDialog>)null, true);
                }
                catch (Exception e)
                {
                    // Any failure in update setup is only logged, so the window keeps running
                    // without update checks.
                    Logging.Error("Start update logic failed - " + e?.ToString());
                }
            }));

        }

        /// <summary>
        /// Check if any other process of this program is running and notify the user.
        /// </summary>
        private void CheckRunningProcesses()
        {
            Process[] process = Process.GetProcessesByName(_PROCESS_NAME);

            // The result includes this process too, so a length of 1 is this instance alone and 2
            // or more means another copy is running.
            if (process.Length > 1)
            {
                MessageBox.Show("An instance of this application is already running.", "MELRILOR Connector already running", MessageBoxButton.OK);
                Application.Current.Shutdown();
            }
        }

        public void CloseWindow()
        {
            Logging.Info("Closing application for updater");
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Settings are saved before the connections are closed, so they persist even if
                // closing the connections throws.
                Properties.Settings.Default.Save();
                Logging.Info("Closing application.");

                (this.DataContext as MainViewModel).CloseAllConnections();
            }
            catch (Exception exception)
            {
                Logging.Error("Error on closing all connections: " + exception.Message);
            }

        }

    }
}
