/*
 * Holds the state of the device-configuration page. A ConfigureDevicesMessage from the messenger
 * replaces the component list, marks one driver for opening the client tool and raises
 * notifications for the derived lists. The default-printer, test-page and duplex commands only
 * flip flags on Component objects, while Wi-Fi setup and the client tool call the printer service
 * directly. NextPageCommand switches to the menu page and then, on a background task, applies the
 * collected flags through the printer service one printer at a time. Layout is right-aligned only
 * for Arabic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.ViewModel
{
    public class DeviceConfigurationViewModel : ViewModelBase 
    {
        private readonly IPrinterService _printerService;
        private readonly IMessagingService _messagingService;

        private RelayCommand<Component> _setDefaultPrinterCommand;

        private RelayCommand<Component> _printTestPageCommand;

        private RelayCommand<Component> _toggleDuplexCommand;

        private RelayCommand<Component> _setWifiSetupCommand;

        private RelayCommand<Component> _openClientToolCommand;

        private RelayCommand _nextPageCommand;

        private HorizontalAlignment _horizontalAlignChecker;

        /// <summary>
        /// Registering with the default messenger here means each instance receives
        /// ConfigureDevicesMessage from construction on, until it is unregistered.
        /// </summary>
        public DeviceConfigurationViewModel(IPrinterService printerService, IMessagingService messagingService) 
        {
            _printerService = printerService;
            _messagingService = messagingService;
            
            // Only the exact code "ar" switches to right alignment, so a regional code such as
            // "ar-SA" stays left.
            if (Properties.Settings.Default.Language == "ar")
            {
                HorizontalAlignChecker = HorizontalAlignment.Right;
            }
            else
            {
                HorizontalAlignChecker = HorizontalAlignment.Left;
            }

            RegisterReceivers();
        }

        public const string ComponentsPropertyName = "Components";

        private ObservableCollection<Component> _components = new ObservableCollection<Component>();

        public ObservableCollection<Component> Components
        {
            get => _components;

            set => Set(ComponentsPropertyName, ref _components, value);
        }

        public const string PrinterDriversPropertyName = "PrinterDrivers";

        /// <summary>
        /// Has no storage of its own and filters Components again on every read.
        /// </summary>
        public IEnumerable<Component> PrinterDrivers
        {
            get => Components.Where(c => c.Type == ComponentType.PRINTER);
        }

        public const string HasPrinterDriversPropertyName = "HasPrinterDrivers";

        /// <summary>
        /// Count() walks the filtered sequence each time, and an empty component list gives false.
        /// </summary>
        public bool HasPrinterDrivers
        {
            get => PrinterDrivers.Count() > 0;
        }

        public const string PrintersAutoWifiSetupCapablePropertyName = "PrintersAutoWifiSetupCapable";

        public IEnumerable<Component> PrintersAutoWifiSetupCapable
        {
            get => Components.Where(c => c.Type == ComponentType.PRINTER && c.IsWifiAutoSetupCapable);
        }

        public const string HasPrintersAutoWifiSetupCapablePropertyName = "HasPrintersAutoWifiSetupCapable";

        public bool HasPrintersAutoWifiSetupCapable
        {
            get => PrintersAutoWifiSetupCapable.Count() > 0;
        }

        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";

        public HorizontalAlignment HorizontalAlignChecker
        {
            get
            {
                return _horizontalAlignChecker;
            }
            set
            {
                Set(HorizontalAlignCheckerPropertyName, ref _horizontalAlignChecker, value);
            }
        }

        public RelayCommand<Component> SetDefaultPrinterCommand
        {
            get => _setDefaultPrinterCommand ?? (
                _setDefaultPrinterCommand = new RelayCommand<Component>(ExecuteSetDefaultPrinterCommand));
        }

        /// <summary>
        /// Acts as a radio group that can also be emptied. With two or more drivers, the clicked
        /// one flips and every other selected driver is cleared; with a single driver, that driver
        /// flips. Example: A is selected and B is clicked, so A becomes false and B true; clicking
        /// B again leaves none selected.
        /// </summary>
        private void ExecuteSetDefaultPrinterCommand(Component model)
        {
            foreach (var c in PrinterDrivers)
            {
                if (PrinterDrivers.Count() > 1)
                {
                    if (c.Equals(model))
                    {
                        c.IsSelected = !c.IsSelected;
                    }

                    if (c.IsSelected)
                    {
                        foreach (var p in PrinterDrivers)
                        {
                            if (!c.Equals(model))
                            {
                                c.IsSelected = false;
                            }
                        }
                    }
                }
                else
                {
                    c.IsSelected = !c.IsSelected;
                }
            }
        }

        public RelayCommand<Component> PrintTestPageCommand
        {
            get => _printTestPageCommand ?? (
                _printTestPageCommand = new RelayCommand<Component>(ExecutePrintTestPageCommand));
        }

        /// <summary>
        /// Only marks the printer; the test page is printed later by NextPageCommand.
        /// </summary>
        private void ExecutePrintTestPageCommand(Component model)
        {
            model.IsForTestPrint = !model.IsForTestPrint;
        }

        public RelayCommand<Component> ToggleDuplexCommand
        {
            get => _toggleDuplexCommand ?? (
                _toggleDuplexCommand = new RelayCommand<Component>(ExecuteToggleDuplexCommand));
        }

        /// <summary>
        /// Only records the choice; NextPageCommand applies it, and only to drivers with
        /// IsDuplexSupported.
        /// </summary>
        private void ExecuteToggleDuplexCommand(Component model)
        {
            model.IsDuplexEnabled = !model.IsDuplexEnabled;
        }

        public RelayCommand<Component> SetWifiSetupCommand
        {
            get => _setWifiSetupCommand ?? (
                _setWifiSetupCommand = new RelayCommand<Component>(ExecuteSetWifiSetupCommand));
        }

        /// <summary>
        /// Looks for a "Utility\Client Tool" folder under a fixed folder in the temp directory,
        /// named by series and package. The series clean name is URL-unescaped first, so "%20"
        /// becomes a space. The package folder is the last segment of PackageUrl without its
        /// extension, so ".../Drv_1.zip" gives "Drv_1". If the folder is missing, nothing happens
        /// and nothing is reported.
        /// </summary>
        private void ExecuteSetWifiSetupCommand(Component driver)
        {
            string installerFolderName = Path.GetFileNameWithoutExtension(driver.PackageUrl);

            string installerPackagesRemoteDir = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages", Uri.UnescapeDataString(driver.DeviceModel.Series.CleanName), installerFolderName, "Utility", "Client Tool");

            if (!Directory.Exists(installerPackagesRemoteDir))
            {
                return;
            }

            _printerService.SetWifiSetup(driver.FullModelName, installerPackagesRemoteDir);
        }

        public RelayCommand<Component> OpenClientToolCommand
        {
            get => _openClientToolCommand ?? (
                _openClientToolCommand = new RelayCommand<Component>(ExecuteOpenClientToolCommand));
        }

        private void ExecuteOpenClientToolCommand(Component driver)
        {
            _printerService.OpenClientTool(driver.FullModelName);
        }

        public RelayCommand NextPageCommand
        {
            get => _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
            {
                // The page change is sent first, so navigation does not wait for the printer
                // calls. Those calls run on a thread-pool task that is not awaited, so an
                // exception inside it is not observed here.
                Messenger.Default.Send(new ChangePageMessage(Page.MENU));

                Task.Run(async () =>
                {
                    // PrinterDrivers is filtered lazily from Components on the background thread,
                    // so changing Components while the loop runs would make the enumeration throw.
                    foreach (var driver in PrinterDrivers)
                    {
                        string errorMessage = "";

                        if (driver.IsForTestPrint)
                        {
                            _printerService.PrintTestPage(driver.FullModelName);

                            // Per driver, the steps run in the order test page, default, duplex,
                            // status monitor, and each applied step is followed by a 100 ms pause.
                            await Task.Delay(100);
                        }

                        if (driver.IsSelected)
                        {
                            _printerService.SetPrinterAsDefault(driver.FullModelName);

                            await Task.Delay(100);
                        }

                        if (driver.IsDuplexSupported)
                        {
                            // Enabled maps to 2 and disabled to 1, and the same value goes to both
                            // the per-printer and the global duplex call.
                            int duplexSetting = driver.IsDuplexEnabled ? 2 : 1;
                            _printerService.SetPrinterDuplex(driver.FullModelName, duplexSetting, out errorMessage);
                            _printerService.SetPrinterDuplexGlobal(driver.FullModelName, duplexSetting, out errorMessage);

                            await Task.Delay(100);
                        }

                        // Selection is by name only: any driver whose Name contains "KX" or "GX",
                        // matched case-sensitively, gets status monitor value 1.
                        if (driver.Name.Contains("KX") || driver.Name.Contains("GX"))
                        {
                            _printerService.SetStatusMonitor(driver.FullModelName, 1, out errorMessage);

                            await Task.Delay(100);
                        }
                    }
                });
            }));
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<ConfigureDevicesMessage>(this, HandleConfigureDevicesMessage);
        }

        private void HandleConfigureDevicesMessage(ConfigureDevicesMessage message)
        {
            // The contents are replaced in place rather than swapping the collection, so bindings
            // to the same ObservableCollection stay attached. Each Clear and Add raises its own
            // collection-change event.
            Components.Clear();

            foreach (var component in message.Components)
            {
                Components.Add(component);
            }

            // Only the first "Client Tool" component is used. It is paired with the first driver
            // whose name contains "GX DRIVER" or "KX DRIVER" on the same DeviceModel.
            var clientTool = Components.FirstOrDefault(c => c.Name.Contains("Client Tool"));
            if (clientTool != null)
            {
                // DeviceModel.Equals decides what counts as the same device; a client tool without
                // a matching driver marks nothing.
                var componentToClient = Components.FirstOrDefault(c => (c.Name.Contains("GX DRIVER") || c.Name.Contains("KX DRIVER")) && c.DeviceModel.Equals(clientTool.DeviceModel));
                if (componentToClient != null)
                {
                    componentToClient.IsForClientToolOpen = true;
                }
            }

            // PrinterDrivers and the other derived members are computed on read and raise nothing
            // themselves, so these notifications make bindings re-read them after new components
            // arrive.
            RaisePropertyChanged(ComponentsPropertyName);
            RaisePropertyChanged(PrinterDriversPropertyName);
            RaisePropertyChanged(HasPrinterDriversPropertyName);
            RaisePropertyChanged(PrintersAutoWifiSetupCapablePropertyName);
            RaisePropertyChanged(HasPrintersAutoWifiSetupCapablePropertyName);
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<ConfigureDevicesMessage>(this);
        }
    }
}
