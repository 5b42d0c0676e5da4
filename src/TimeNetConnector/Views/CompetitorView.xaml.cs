/*
 * Code-behind that hands the element named Data to the view model's Loaded command once it loads.
 * DataContext must be a CompetitorViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using TimeNetConnector.ViewModels;

namespace TimeNetConnector.Views
{
    public partial class CompetitorView : UserControl
    {
        public CompetitorView()
        {
            InitializeComponent();
        }

        private void Data_Loaded(object sender, RoutedEventArgs e)
        {
            ((CompetitorViewModel)DataContext).Loaded.Execute(Data);
        }
    }
}
