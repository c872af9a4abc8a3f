/*
 * Collects devices from a ConnectDeviceMessage, lets the user run an external Wi-Fi setup tool for
 * the selected device, and then moves on to the next page. HandleConnectDeviceMessage fills two
 * bound lists. DeviceConfigComponents gets every incoming component, while Components gets only
 * Wi-Fi capable entries of the two named drivers, with one entry per device model.
 * SelectDeviceCommand reads the selection from Components, launches the tool and waits for it to
 * finish. NextPageCommand then sends page messages that depend on IsConfigurable.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.ViewModel
{
    public class ConnectDeviceViewModel : ViewModelBase
    {
        protected readonly SystemUtility _systemUtility;

        /// <summary>
        /// These name constants are passed to Set and RaisePropertyChanged, so that bindings
        /// receive the matching change notifications.
        /// </summary>
        public const string ComponentsPropertyName = "Components";
        private ObservableCollection<Component> _components = new ObservableCollection<Component>();

        public const string DeviceConfigComponentsPropertyName = "DeviceConfigComponents";
        private ObservableCollection<Component> _deviceConfigComponents = new ObservableCollection<Component>();

        public const string IsNotPreparingPropertyName = "IsNotPreparing";
        /// <summary>
        /// Starts true and is set to false only after the setup tool has exited.
        /// </summary>
        private bool _isNotPreparing = true;

        public const string IsConfigurablePropertyName = "IsConfigurable";
        private bool _isConfigurable = false;

        private RelayCommand _nextPageCommand;

        private RelayCommand _selectDeviceCommand;

        public ConnectDeviceViewModel(SystemUtility systemUtility)
        {
            _systemUtility = systemUtility;
            // The instance registers itself as the recipient, so it receives ConnectDeviceMessage
            // from construction onward.
            RegisterReceivers();
        }

        public ObservableCollection<Component> Components
        {
            get => _components;
            set => Set(ComponentsPropertyName, ref _components, value);
        }

        public ObservableCollection<Component> DeviceConfigComponents
        {
            get => _deviceConfigComponents;
            set => Set(DeviceConfigComponentsPropertyName, ref _deviceConfigComponents, value);
        }

        public bool IsNotPreparing
        {
            get => _isNotPreparing;
            set => Set(IsNotPreparingPropertyName, ref _isNotPreparing, value);
        }

        public bool IsConfigurable
        {
            get => _isConfigurable;
            set => Set(IsConfigurablePropertyName, ref _isConfigurable, value);
        }

        public RelayCommand NextPageCommand =>
            _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
            {
                // When configurable, the page switch is sent first and is followed by the full
                // DeviceConfigComponents list, not the filtered Components. Otherwise only the
                // menu page is requested.
                if (IsConfigurable)
                {
                    Messenger.Default.Send(new ChangePageMessage(Page.DEVICECONFIGURATION));
                    Messenger.Default.Send(new ConfigureDevicesMessage(DeviceConfigComponents));
                }
                else
                {
                    Messenger.Default.Send(new ChangePageMessage(Page.MENU));
                }
            }));

        public RelayCommand SelectDeviceCommand =>
            _selectDeviceCommand ?? (_selectDeviceCommand = new RelayCommand(() =>
            {
                // With no device selected there is nothing to set up.
                if (GetSelectedComponent() == null) return;

                var wifiSetupToolPath = "";
                // %ProgramW6432% expands to the 64-bit Program Files folder even inside a 32-bit
                // process, so the tool is looked up there on 64-bit systems.
                if (_systemUtility.Is64Bit)
                {
                    wifiSetupToolPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), @"Jalrovik", @"wifisetup", "WifiSetupToolMain.exe");
                }
                else
                {
                    wifiSetupToolPath = Path.Combine(Environment.ExpandEnvironmentVariables("%PROGRAMFILES%"), @"Jalrovik", @"wifisetup", "WifiSetupToolMain.exe");
                }

                // The tool takes language, model, driver and address in this order.
                var arguments = QuoteArgument(CultureInfo.CurrentCulture.TwoLetterISOLanguageName) +
                                " " + QuoteArgument(GetSelectedComponent().FullModelName) +
                                " " + QuoteArgument(GetSelectedComponent().FullDriverName) +
                                " " + QuoteArgument(GetSelectedComponent().DeviceModel.Address);

                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = wifiSetupToolPath,
                        Arguments = arguments
                    }
                };
                process.Start();

                // The command blocks until the tool exits, and only then is IsNotPreparing
                // cleared.
                process.WaitForExit();
                process.Dispose();

                IsNotPreparing = false;
            }));

        /// <summary>
        /// Wraps one value in quotes using the Windows command-line rules, so that the tool
        /// receives it as a single argument. Backslashes are counted and are doubled only when they
        /// come right before a quote or the closing quote. For example, a"b becomes "a\"b" and
        /// C:\dir\ becomes "C:\dir\\". Null yields "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            if (value != null)
            {
                var backslashes = 0;
                foreach (var ch in value)
                {
                    if (ch == '\\')
                    {
                        backslashes++;
                        continue;
                    }

                    if (ch == '"')
                    {
                        builder.Append('\\', backslashes * 2 + 1);
                    }
                    else
                    {
                        builder.Append('\\', backslashes);
                    }

                    builder.Append(ch);
                    backslashes = 0;
                }

                // Trailing backslashes are doubled so that they do not escape the closing quote
                // appended next.
                builder.Append('\\', backslashes * 2);
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Returns the first component in Components whose device model is selected, or null when
        /// none is selected or the list is empty.
        /// </summary>
        private Component GetSelectedComponent()
        {
            foreach (var component in Components)
            {
                if (component.DeviceModel.IsSelected)
                {
                    return component;
                }
            }

            return null;
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<ConnectDeviceMessage>(this, HandleConnectDeviceMessage);
        }

        private void HandleConnectDeviceMessage(ConnectDeviceMessage message)
        {
            // Both lists are cleared in place rather than replaced, so bindings keep working
            // against the same collection instances.
            Components.Clear();
            DeviceConfigComponents.Clear();
            IsConfigurable = false;
            foreach (var component in message.Components)
            {
                DeviceConfigComponents.Add(component);

                // Components keeps at most one entry per DeviceModel as judged by Contains. A
                // later component for an already listed model is skipped even if it passes the
                // driver and Wi-Fi checks.
                if (!Components.Select(c => c.DeviceModel).Contains(component.DeviceModel))
                {
                    if (component.Name == "GX DRIVER" || component.Name == "KX DRIVER")
                    {
                        if (component.DeviceModel.IsWifiSupported)
                        {
                            Components.Add(component);
                            // This runs only when at least one component is listed. Otherwise
                            // IsConfigurable stays false.
                            IsConfigurable = message.IsConfigurable;
                        }
                    }
                }
            }

            // The collection instances never change here, so Set never fires for them. These
            // explicit raises are what prompt bindings on the properties themselves to refresh.
            RaisePropertyChanged(ComponentsPropertyName);
            RaisePropertyChanged(IsConfigurablePropertyName);
        }
    }
}
