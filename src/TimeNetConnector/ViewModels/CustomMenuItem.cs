/*
 * Tree node for a bindable menu: each item carries display text that raises change notifications
 * and a child collection, created empty so nested items can be added straight away.
 */
using System.Collections.ObjectModel;

namespace TimeNetConnector.ViewModels
{
    public class CustomMenuItem : BaseViewModel
    {
        public ObservableCollection<CustomMenuItem> Items { get; set; }

        private string _text;
        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                RaisePropertyChangedEvent("Text");
            }
        }

        public CustomMenuItem()
        {
            Items = new ObservableCollection<CustomMenuItem>();
        }
    }
}
