/*
 * Holds the login form's bindable state for WPF, each setter raising a change notification under
 * its property's name. Key presses from the password field clear any shown error, and Return hands
 * control to the callback given at construction.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TimeNetConnector.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        #region local variables
        /// <summary>
        /// PasswordChanged calls this with null as the argument when Return is pressed.
        /// </summary>
        private Action<Object> _enterCallback;
        string _email;
        string _password;
        private String _loginErrorMessage;
        private Visibility _loginErrorVisibility;
        private bool _buttonEnable;
        #endregion
        #region properties
        /// <summary>
        /// Setters notify even when the new value equals the old one, so bound views refresh on
        /// every assignment.
        /// </summary>
        public string Email { get { return _email; } set { _email = value; RaisePropertyChangedEvent("Email"); } }
        public string Password { get { return _password; } set { _password = value; RaisePropertyChangedEvent("Password"); } }
        public String LoginErrorMessage { get { return _loginErrorMessage; } set { _loginErrorMessage = value; RaisePropertyChangedEvent("LoginErrorMessage"); } }
        public Visibility LoginErrorVisibility { get { return _loginErrorVisibility; } set { _loginErrorVisibility = value; RaisePropertyChangedEvent("LoginErrorVisibility"); } }
        public bool ButtonEnabled { get { return _buttonEnable; } set { _buttonEnable = value; RaisePropertyChangedEvent("ButtonEnabled"); } }
        private bool _stayLoggedIn;
        public bool StayLoggedIn { get { return _stayLoggedIn; } set { _stayLoggedIn = value; RaisePropertyChangedEvent("StayLoggedIn"); } }
        private bool _useTestSystem;
        public bool TestSystem { get { return _useTestSystem; } set { _useTestSystem = value; RaisePropertyChangedEvent("TestSystem"); } }
        #endregion

        public LoginViewModel(Action<Object> enterCallback)
        {
            _enterCallback = enterCallback;
            this.LoginErrorVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Runs for every key, so typing after a failed login clears the error before the Return
        /// check.
        /// </summary>
        public void PasswordChanged(KeyEventArgs e)
        {
            HideLoginError();

            if (e.Key == Key.Return)
            {
                _enterCallback(null);
            }
        }

        #region private methods

        void HideLoginError()
        {
            // Hidden keeps the error's layout space reserved, so the form does not shift when it
            // appears or disappears.
            this.LoginErrorVisibility = Visibility.Hidden;
            LoginErrorMessage = "";
        }
        #endregion

    }


}
