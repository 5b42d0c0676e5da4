/*
 * Holds the status bar state: user name, version, logout visibility, and two port labels. Setting
 * SelectedCOMPort or SelectedGAZPort shows the matching label only when the name starts with
 * "COM". It then recomputes the separator so it is visible only when both labels are.
 */
using System.Windows;

namespace TimeNetConnector.ViewModels
{
    public class StatusBarViewModel : BaseViewModel
    {
        private Visibility _logoutVisibility;
        private Visibility _gazPortVisibility;
        private Visibility _comPortVisibility;
        private string _username;
        private string _version;
        private string _selectedComPort;
        private Visibility _separatorPortVisibility;
        private string _selectedGazPort;

        public Visibility LogoutVisibility
        {
            get { return _logoutVisibility; }
            set { _logoutVisibility = value; RaisePropertyChangedEvent("LogoutVisibility"); }
        }

        public Visibility GAZPortVisibility
        {
            get { return _gazPortVisibility; }
            set { _gazPortVisibility = value; RaisePropertyChangedEvent("GAZPortVisibility"); }
        }

        public Visibility COMPortVisibility
        {
            get { return _comPortVisibility; }
            set { _comPortVisibility = value; RaisePropertyChangedEvent("COMPortVisibility"); }
        }

        public string Username
        {
            get { return _username; }
            set { _username = value; RaisePropertyChangedEvent("Username"); }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; RaisePropertyChangedEvent("Version"); }
        }

        public string SelectedCOMPort
        {
            get => _selectedComPort;
            set
            {
                _selectedComPort = value;
                RaisePropertyChangedEvent("SelectedCOMPort");
                // For example, "COM3" gives Visible, while null or any name not starting with
                // "COM" gives Collapsed.
                COMPortVisibility = _selectedComPort != null && _selectedComPort.StartsWith("COM")
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Recomputed in both setters because either port can change last. With "COM3" here
                // and no GAZ port yet, the separator stays collapsed.
                SeparatorVisibility = COMPortVisibility == Visibility.Visible &&
                                      GAZPortVisibility == Visibility.Visible
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        public Visibility SeparatorVisibility
        {
            get => _separatorPortVisibility;
            set
            {
                _separatorPortVisibility = value;
                RaisePropertyChangedEvent("SeparatorVisibility");
            }
        }

        public string SelectedGAZPort
        {
            get => _selectedGazPort;
            set
            {
                _selectedGazPort = value;
                RaisePropertyChangedEvent("SelectedGAZPort");
                GAZPortVisibility = _selectedGazPort != null && _selectedGazPort.StartsWith("COM")
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Mirrors the rule in SelectedCOMPort, so setting "COM4" here after "COM3" there
                // makes the separator visible.
                SeparatorVisibility = COMPortVisibility == Visibility.Visible &&
                                      GAZPortVisibility == Visibility.Visible
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// SeparatorVisibility is not set here, so it holds the enum default, Visible, until either
        /// port setter recomputes it.
        /// </summary>
        public StatusBarViewModel(string version, Visibility logoutVisibility)
        {
            this.Version = version;
            this.LogoutVisibility = logoutVisibility;

            COMPortVisibility = Visibility.Collapsed;
            GAZPortVisibility = Visibility.Collapsed;
        }

    }


}
