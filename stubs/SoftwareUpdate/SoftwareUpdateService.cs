// Stand-in for the maker's SoftwareUpdate library, which is not to be had: it has only the members that
// TimeNetConnector calls and never finds an update.
using System;
using SoftwareUpdate.UserInterface;

namespace SoftwareUpdate
{
    public class SoftwareUpdateServiceSettings
    {
        public TimeSpan AutomaticallyCheckForUpdates { get; set; }

        public SoftwareUpdateServiceSettings(string productId)
        {
        }
    }

    public class SoftwareUpdateService
    {
        public Version CurrentVersion { get; set; }

        public SoftwareUpdateService(SoftwareUpdateServiceSettings settings)
        {
        }

        // true when an update was installed and the program has to close: never here
        public bool? CheckForUpdatesAndShowDialog()
        {
            return false;
        }

        public void AutomaticallyCheckForUpdatesAndShowDialog(Action<EmbeddedUpdateDialog> configureDialog, bool silent)
        {
        }
    }
}

namespace SoftwareUpdate.UserInterface
{
    public class EmbeddedUpdateDialog : System.Windows.Controls.UserControl
    {
    }
}
