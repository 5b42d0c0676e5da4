/*
 * Code-behind that only loads the dialog's XAML and has no logic.
 */
using System.Windows.Controls;

namespace TimeNetConnector.Views.Dialogs
{
    public partial class PopupDialog : UserControl
    {
        public PopupDialog()
        {
            InitializeComponent();
        }
    }
}
