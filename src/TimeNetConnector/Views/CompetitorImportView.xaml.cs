/*
 * Code-behind that hands the element named Data to the view model's Loaded command once it loads.
 * DataContext must be a CompetitorImportViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using TimeNetConnector.ViewModels;

namespace TimeNetConnector.Views
{
    public partial class CompetitorImportView : UserControl
    {
        public CompetitorImportView()
        {
            InitializeComponent();
        }

        private void Data_Loaded(object sender, RoutedEventArgs e)
        {
            ((CompetitorImportViewModel)DataContext).Loaded.Execute(Data);
        }
    }
}
