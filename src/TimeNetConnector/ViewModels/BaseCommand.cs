/*
 * Wraps a delegate as a WPF ICommand that can always execute. CanExecuteChanged hooks
 * CommandManager.RequerySuggested, so WPF re-queries on input events even though the answer never
 * changes.
 */
using System;
using System.Windows.Input;

namespace TimeNetConnector.ViewModels
{
    public class BaseCommand : ICommand
    {
        private readonly Action<object> _action;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public BaseCommand(Action<object> action)
        {
            _action = action;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action(parameter);
        }
    }
}
