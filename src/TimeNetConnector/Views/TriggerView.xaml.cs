/*
 * Code-behind that only loads the control's XAML; nothing else happens here.
 */
using System.Windows.Controls;

namespace TimeNetConnector.Views
{
    public partial class TriggerView : UserControl
    {
        public TriggerView()
        {
            InitializeComponent();
        }
    }
}
