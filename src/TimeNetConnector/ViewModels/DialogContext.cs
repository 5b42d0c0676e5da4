/*
 * Bindable state for a dialog: an export flag, a combo list with its selected string, a confirm
 * command and a loading indicator. Only LoadingVisibility raises PropertyChanged, so later changes
 * to the other properties are not announced to bindings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace TimeNetConnector.ViewModels
{
    public class DialogContext : BaseViewModel
    {
        private Visibility _loadingVisibility;
        public bool ExcelExport { get; set; }
        public string SelectedItem { get; set; }
        public ObservableCollection<string> ComboList { get; set; }
        public ICommand Confirm { get; set; }

        public Visibility LoadingVisibility
        {
            get
            {
                return _loadingVisibility;
            }
            set
            {
                _loadingVisibility = value;
                RaisePropertyChangedEvent("LoadingVisibility");
            }
        }
    }
}
