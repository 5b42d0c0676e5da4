/*
 * Code-behind that only loads the table control's XAML; no logic lives here.
 */
using System.Windows.Controls;

namespace TimeNetConnector.Views
{
    public partial class SimpleTriggerTableView : UserControl
    {
        public SimpleTriggerTableView()
        {
            InitializeComponent();
        }
    }
}
