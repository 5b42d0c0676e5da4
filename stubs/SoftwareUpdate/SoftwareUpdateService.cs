// Stand-in for the maker's SoftwareUpdate library, which is not to be had: it has only the members that
// TimeNetConnector calls and never finds an update.
using System;
using SoftwareUpdate.UserInterface;

namespace SoftwareUpdate
{
    public class SoftwareUpdateServiceSettings
    {
        public string ProductId { get; private set; }
        public TimeSpan AutomaticallyCheckForUpdates { get; set; }

        public SoftwareUpdateServiceSettings(string productId)
        {
            ProductId = productId;
        }
    }

    public class SoftwareUpdateService
    {
        public SoftwareUpdateServiceSettings Settings { get; private set; }
        public Version CurrentVersion { get; set; }

        public SoftwareUpdateService(SoftwareUpdateServiceSettings settings)
        {
            Settings = settings;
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
