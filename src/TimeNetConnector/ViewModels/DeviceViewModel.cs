/*
 * Loads the devices owned by one user through the REST invoker and keeps them sorted by Id in a
 * bindable collection. On request it fetches one device's system state on a BackgroundWorker and
 * turns it into a menu tree for a popup. The constructor fetches the device list synchronously,
 * and the RefreshDevs command reloads it through the same helper, which turns any failure into a
 * logged warning, a popup and a null result. The SystemState command clears Root, fetches the
 * detail off the calling thread, then sorts the returned components by key in the completion
 * handler and hands them to UpdateSystemStateDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TimeNetConnector.UserControls;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Api.Rest.RestCommands;
using Time.NETConnector.Dto;
using Daldemex.TimingUC.Utils;
using TimeNetConnector.Communication;
using System.Collections.ObjectModel;
using MaterialDesignThemes.Wpf;

namespace TimeNetConnector.ViewModels
{
    public class DeviceViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing fields for the bound flags; each public setter below raises PropertyChanged on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        private bool _popupEnabled;
        private string _popupText;
        private Visibility _loadingVisibility;
        private bool _systemStateEnabled;

        /// <summary>
        /// Executes REST command objects; every server call in this class goes through it and can
        /// throw, so each caller catches.
        /// </summary>
        private RestInvoker _invoker;

        /// <summary>
        /// Owner id passed to the devices-owned-by query on load and on every refresh.
        /// </summary>
        private string _currentUserId;

        /// <summary>
        /// Built from refreshDevs in the constructor; the command parameter is ignored.
        /// </summary>
        public ICommand RefreshDevs { get; set; }

        /// <summary>
        /// Built from systemState; the command parameter is expected to be the device id as a
        /// string.
        /// </summary>
        public ICommand SystemState { get; set; }

        public bool PopupEnabled
        {
            get
            {
                return _popupEnabled;
            }
            set
            {
                _popupEnabled = value;
                RaisePropertyChangedEvent("PopupEnabled");
            }
        }

        public string PopupText
        {
            get
            {
                return _popupText;
            }
            set
            {
                _popupText = value;
                RaisePropertyChangedEvent("PopupText");
            }
        }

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

        public bool SystemStateEnabled
        {
            get
            {
                return _systemStateEnabled;
            }
            set
            {
                _systemStateEnabled = value;
                RaisePropertyChangedEvent("SystemStateEnabled");
            }
        }

        /// <summary>
        /// Assigned only in the constructor; later refreshes clear and refill this same instance,
        /// so bound views get Clear and Add notifications rather than a new reference, which this
        /// auto-property would not announce.
        /// </summary>
        public ObservableCollection<DeviceDto> Devices
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the top-level nodes of the system-state tree: either one "System Status" node or
        /// one timeout message. Like Devices, it is refilled in place.
        /// </summary>
        public ObservableCollection<CustomMenuItem> Root
        {
            get;
            set;
        }


        /// <summary>
        /// Runs the device query synchronously, so construction waits on the server. A failed query
        /// yields null, which is swapped for an empty list so Devices is never null; the list is
        /// ordered by Id before wrapping.
        /// </summary>
        public DeviceViewModel(string userId, RestInvoker invoker)
        {
            _currentUserId = userId;
            _invoker = invoker;

            var deviceList = GetDevicesOwnedBy(_currentUserId);
            if (deviceList == null)
            {
                deviceList = new List<DeviceDto>();
            }
            Devices = new ObservableCollection<DeviceDto>(deviceList.OrderBy(d => d.Id));
            Root = new ObservableCollection<CustomMenuItem>();
            RefreshDevs = new BaseCommand(refreshDevs);
            SystemState = new BaseCommand(systemState);
        }

        private void systemState(object obj)
        {
            // A parameter that is not a string gives a null device id, which is passed on to the
            // command unchanged.
            string deviceId = obj as string;

            // The previous tree is cleared first so an old state is not shown while the new one
            // loads.
            Root.Clear();

            // Written by the worker and read by the completion handler through the shared closure;
            // it stays null if the call throws.
            DeviceDetailDto deviceInfo = null;

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (o, ea) =>
            {
                LoadingVisibility = Visibility.Visible;
                PopupEnabled = true;

                try
                {
                    deviceInfo = _invoker.Invoke(new GetDeviceSystemStateCommand(deviceId));
                }
                catch (Exception e)
                {
                    LoadingVisibility = Visibility.Hidden;
                    Logging.Warn("Device state could not be retrieved. " + e.Message);
                    // Setting Cancel makes the completion handler see Cancelled as true, which
                    // sends it down the timeout branch; the exception itself is swallowed after
                    // logging.
                    ea.Cancel = true;
                }
            };
            // Runs after DoWork finishes; BackgroundWorker raises this on the thread that started
            // it when that thread has a synchronization context, such as the WPF UI thread, which
            // is where Root is changed.
            bw.RunWorkerCompleted += (o, ea) =>
            {
                // Any failure ends here, not only a timeout: a thrown call (Cancelled) and a null
                // result both produce the single timeout item instead of the tree.
                if (ea.Cancelled || deviceInfo == null)
                {
                    Root.Add(new CustomMenuItem
                    {
                        Text = "System status timed out"
                    });
                    LoadingVisibility = Visibility.Hidden;
                    SystemStateEnabled = true;
                    PopupEnabled = true;
                    return;
                }

                DeviceInfoDto deviceComponent = null;
                MobileInfoDto mobileComponent = null;
                TimingInfoDto timingComponent = null;
                BatteryInfoDto batteryInfo = null;
                ChannelSettingsDto channelInfo = null;
                AppSettingsDto appInfo = null;

                // Components arrive keyed by name; keys not listed are ignored, and a value of an
                // unexpected type becomes null through as, which leaves that category empty in the
                // tree.
                foreach (KeyValuePair<string, IDeviceComponent> item in deviceInfo.DeviceComponents)
                {
                    switch (item.Key)
                    {
                        case "DeviceInfo":
                            deviceComponent = item.Value as DeviceInfoDto;
                            break;
                        case "TimingInfo":
                            timingComponent = item.Value as TimingInfoDto;
                            break;
                        case "MobileInfo":
                            mobileComponent = item.Value as MobileInfoDto;
                            break;
                        case "BatteryInfo":
                            batteryInfo = item.Value as BatteryInfoDto;
                            break;
                        case "ChannelSettings":
                            channelInfo = item.Value as ChannelSettingsDto;
                            break;
                        case "AppSettings":
                            appInfo = item.Value as AppSettingsDto;
                            break;
                    }
                }
                LoadingVisibility = Visibility.Hidden;
                UpdateSystemStateDialog(batteryInfo, deviceComponent, mobileComponent, timingComponent, channelInfo, appInfo);
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Rebuilds Root as one tree: a "System Status" node with six category children in fixed
        /// order (battery, mobile, device, timing, channel, app settings). Every category node is
        /// added even when its DTO is null; it then simply has no children.
        /// </summary>
        public void UpdateSystemStateDialog(BatteryInfoDto battery, DeviceInfoDto device, MobileInfoDto mobile, TimingInfoDto timing, ChannelSettingsDto channel, AppSettingsDto appSettings)
        {
            // systemState already clears Root before loading, but a direct call would otherwise
            // append a second root beside an existing one.
            Root.Clear();

            CustomMenuItem root = new CustomMenuItem
            {
                Text = "System Status"
            };

            CustomMenuItem batteryInfo = new CustomMenuItem
            {
                Text = "Battery Info"
            };

            if (battery != null)
            {
                // BatteryVoltage is divided by 100 as a double before formatting, e.g. a raw 372
                // prints as "Voltage: 3.72 V"; ToString uses the current culture, so the decimal
                // separator may be a comma.
                CustomMenuItem volt = new CustomMenuItem
                {
                    Text = "Voltage: " + ((double)battery.BatteryVoltage / 100).ToString() + " V"
                };
                // Unlike Voltage, the external voltage is printed raw, with no scaling and no
                // unit.
                CustomMenuItem extVolt = new CustomMenuItem
                {
                    Text = "External voltage: " + battery.ExternalVoltage.ToString()
                };
                CustomMenuItem isCharging = new CustomMenuItem
                {
                    Text = "Is charging: " + battery.IsCharging.ToString()
                };
                CustomMenuItem hasChargingError = new CustomMenuItem
                {
                    Text = "Has charging error: " + battery.HasChargerError.ToString()
                };
                CustomMenuItem extVoltSupplied = new CustomMenuItem
                {
                    Text = "External voltage supplied: " + battery.IsExternalVoltageSupplied.ToString()
                };
                CustomMenuItem batteryPercentage = new CustomMenuItem
                {
                    Text = "Battery percentage: " + battery.BatteryPercentage.ToString()
                };
                // Child order in the tree follows the order of these adds.
                List<CustomMenuItem> batteryInfoList = new List<CustomMenuItem>();
                batteryInfoList.Add(volt);
                batteryInfoList.Add(extVolt);
                batteryInfoList.Add(isCharging);
                batteryInfoList.Add(hasChargingError);
                batteryInfoList.Add(extVoltSupplied);
                batteryInfoList.Add(batteryPercentage);

                foreach (CustomMenuItem item in batteryInfoList)
                {
                    batteryInfo.Items.Add(item);
                }

            }

            // Added outside the null check so the category shows even when there is no battery
            // data.
            root.Items.Add(batteryInfo);

            CustomMenuItem mobileInfo = new CustomMenuItem
            {
                Text = "Mobile Info"
            };

            if (mobile != null)
            {
                CustomMenuItem mcc = new CustomMenuItem
                {
                    Text = "Mcc: " + mobile.Mcc.ToString()
                };
                CustomMenuItem mnc = new CustomMenuItem
                {
                    Text = "Mnc: " + mobile.Mnc.ToString()
                };
                CustomMenuItem opName = new CustomMenuItem
                {
                    Text = "OperatorName: " + mobile.OperatorName
                };
                CustomMenuItem radioType = new CustomMenuItem
                {
                    Text = "RadioAccessTechnology: " + mobile.RadioAccessTechnology
                };
                CustomMenuItem signalStrength = new CustomMenuItem
                {
                    Text = "SignalStrength: " + mobile.SignalStrength.ToString()
                };

                List<CustomMenuItem> mobileInfoList = new List<CustomMenuItem>();
                mobileInfoList.Add(mcc);
                mobileInfoList.Add(mnc);
                mobileInfoList.Add(opName);
                mobileInfoList.Add(radioType);
                mobileInfoList.Add(signalStrength);

                foreach (CustomMenuItem item in mobileInfoList)
                {
                    mobileInfo.Items.Add(item);
                }
            }

            root.Items.Add(mobileInfo);

            CustomMenuItem deviceInfo = new CustomMenuItem
            {
                Text = "Device Info"
            };

            if (device != null)
            {
                CustomMenuItem deviceType = new CustomMenuItem
                {
                    Text = "DeviceType: " + device.DeviceType
                };
                CustomMenuItem firmwareVersion = new CustomMenuItem
                {
                    Text = "FirmwareVersion: " + device.FirmwareVersion
                };
                CustomMenuItem hardwareVersion = new CustomMenuItem
                {
                    Text = "HardwareVersion: " + device.HardwareVersion.ToString()
                };
                CustomMenuItem sysTick = new CustomMenuItem
                {
                    Text = "SysTick: " + device.SysTick.ToString()
                };

                List<CustomMenuItem> deviceInfoList = new List<CustomMenuItem>();
                deviceInfoList.Add(deviceType);
                deviceInfoList.Add(firmwareVersion);
                deviceInfoList.Add(hardwareVersion);
                deviceInfoList.Add(sysTick);

                foreach (CustomMenuItem item in deviceInfoList)
                {
                    deviceInfo.Items.Add(item);
                }
            }

            root.Items.Add(deviceInfo);

            CustomMenuItem timingInfo = new CustomMenuItem
            {
                Text = "Timing Info"
            };

            if (timing != null)
            {
                CustomMenuItem syncState = new CustomMenuItem
                {
                    Text = "SyncState: " +timing.SyncState
                };
                CustomMenuItem systemTime = new CustomMenuItem
                {
                    Text = "SystemTime: " + timing.SystemTime.ToString()
                };
                CustomMenuItem timeOffsetUtc = new CustomMenuItem
                {
                    Text = "TimeOffsetUTC: " + timing.TimeOffsetUTC.ToString()
                };
                CustomMenuItem syncDelta = new CustomMenuItem
                {
                    Text = "SyncDelta: " + timing.SyncDelta.ToString()
                };

                List<CustomMenuItem> timingInfoList = new List<CustomMenuItem>();
                timingInfoList.Add(syncState);
                timingInfoList.Add(systemTime);
                timingInfoList.Add(timeOffsetUtc);
                timingInfoList.Add(syncDelta);

                foreach (CustomMenuItem item in timingInfoList)
                {
                    timingInfo.Items.Add(item);
                }
            }

            root.Items.Add(timingInfo);

            CustomMenuItem channelInfo = new CustomMenuItem
            {
                Text = "Channel Settings"
            };

            if (channel != null)
            {
                // The dead times are concatenated directly, so the value's own ToString decides
                // the format.
                CustomMenuItem c0DeadTime = new CustomMenuItem
                {
                    Text = "C0DeadTime_ms: " + channel.C0DeadTime_ms
                };
                CustomMenuItem c1DeadTime = new CustomMenuItem
                {
                    Text = "C1DeadTime_ms: " + channel.C1DeadTime_ms
                };

                List<CustomMenuItem> channelInfoList = new List<CustomMenuItem>();
                channelInfoList.Add(c0DeadTime);
                channelInfoList.Add(c1DeadTime);

                foreach (CustomMenuItem item in channelInfoList)
                {
                    channelInfo.Items.Add(item);
                }
            }

            root.Items.Add(channelInfo);

            CustomMenuItem appSettingsModuleInfo = new CustomMenuItem
            {
                Text = "App Settings"
            };

            if (appSettings != null)
            {
                CustomMenuItem appName = new CustomMenuItem
                {
                    Text = "Name: " + appSettings.Name
                };
                appSettingsModuleInfo.Items.Add(appName);
            }

            root.Items.Add(appSettingsModuleInfo);

            // Root receives a single node; all categories hang beneath it.
            Root.Add(root);
            // These three assignments end the loading state on the success path, matching the
            // timeout branch in systemState.
            LoadingVisibility = Visibility.Hidden;
            SystemStateEnabled = true;
            PopupEnabled = true;
        }

        /// <summary>
        /// Reuses GetDevicesOwnedBy; on failure it returns null, so RefreshDevices leaves the
        /// current list as it is, and the helper has already shown a popup.
        /// </summary>
        private void refreshDevs(object obj)
        {
            RefreshDevices(GetDevicesOwnedBy(_currentUserId));
        }

        /// <summary>
        /// Asks the view host to move from the device view to the simple trigger view, handing over
        /// the current user id and the given devices.
        /// </summary>
        public void ShowDeviceTriggers(List<DeviceDto> devices)
        {
            OnViewSwitchRequested(View.DEVICE, View.SIMPLE_TRIGGER, _currentUserId, devices);
        }

        /// <summary>
        /// A null list keeps the existing Devices, while an empty list clears it. Items are
        /// re-added in Id order, e.g. ids 3, 1, 2 end up as 1, 2, 3.
        /// </summary>
        public void RefreshDevices(IList<DeviceDto> devices)
        {
            if (devices != null)
            {
                Devices.Clear();
                foreach (var device in devices.OrderBy(d => d.Id))
                {
                    Devices.Add(device);
                }
            }
        }

        /// <summary>
        /// Only sets the text and the flag; the view bound to PopupEnabled decides how it is shown.
        /// </summary>
        private void ShowPopup(string message)
        {
            PopupText = message;
            PopupEnabled = true;
        }

        /// <summary>
        /// Catches every exception so callers only need a null check; the detail goes to the log
        /// and the user sees a generic message.
        /// </summary>
        private IList<DeviceDto> GetDevicesOwnedBy(string userId)
        {
            try
            {
                return _invoker.Invoke(new GetDevicesOwnedByCommand(userId));
            }
            catch (Exception e)
            {
                Logging.Warn("Failed to load devices. " + e.Message);
                ShowPopup("Could not load devices.");
                return null;
            }
        }

    }
}
