/*
 * Code-behind that copies the PasswordBox text into the view model on every change, since
 * PasswordBox.Password cannot be bound, and forwards each key-up to PasswordChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TimeNetConnector.ViewModels;

namespace TimeNetConnector.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)DataContext).Password = Password.Password;
        }

        private void Password_KeyUp(object sender, KeyEventArgs e)
        {
            ((LoginViewModel)DataContext).PasswordChanged(e);
        }
    }
}
