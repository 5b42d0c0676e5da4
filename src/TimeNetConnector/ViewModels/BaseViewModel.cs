/*
 * Base of the view models: raises PropertyChanged for bindings and ViewSwitchRequested for
 * navigation, packing each switch into ViewSwitchArgs with id and data defaulting to null. Close
 * and EventChanged do nothing here; subclasses override them, as TriggerViewModel does with Close.
 */
using System.ComponentModel;
using Time.NETConnector.Dto;
using TimeNetConnector.ViewModels.Args;

namespace TimeNetConnector.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event ViewSwitchHandler ViewSwitchRequested;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnViewSwitchRequested(View current, View destination, string id = null, object data = null)
        {
            ViewSwitchRequested?.Invoke(new ViewSwitchArgs(current, destination, id, data));
        }

        public virtual void Close()
        {
        }

        public virtual void EventChanged(SportEventDetailDto dto)
        {
        }
    }
}
