/*
 * Code-behind that, on DeviceTriggers_Click, casts the rows selected in Devices to DeviceDto and
 * passes the list to the view model's ShowDeviceTriggers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Time.NETConnector.Dto;
using TimeNetConnector.ViewModels;

namespace TimeNetConnector.Views
{
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            InitializeComponent();
        }

        private void DeviceTriggers_Click(object sender, RoutedEventArgs e)
        {
            ((DeviceViewModel)DataContext).ShowDeviceTriggers(Devices.SelectedItems.Cast<DeviceDto>().ToList());
        }
    }
}
