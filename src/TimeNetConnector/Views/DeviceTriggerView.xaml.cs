/*
 * Code-behind that only loads the control's XAML; no logic lives here.
 */
using System.Windows.Controls;

namespace TimeNetConnector.Views
{
    public partial class DeviceTriggerView : UserControl
    {
        public DeviceTriggerView()
        {
            InitializeComponent();
        }
    }
}
