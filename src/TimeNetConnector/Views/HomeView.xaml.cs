/*
 * Code-behind that forwards the Events list to HomeViewModel: a selection change reports the
 * chosen event's id to EventSelected, and a double-click reports it to SwitchEvent. Items that are
 * not SportEventDto, and an empty selection, are ignored.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Time.NETConnector.Dto;
using TimeNetConnector.ViewModels;

namespace TimeNetConnector.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }

        private void Events_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Events.SelectedItem is SportEventDto sportEvent)
            {
                ((HomeViewModel)DataContext).EventSelected(sportEvent.Id);
            }
        }

        private void Events_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Events.SelectedItem is SportEventDto sportEvent)
            {
                ((HomeViewModel)DataContext).SwitchEvent(sportEvent.Id);
            }
        }
    }
}
