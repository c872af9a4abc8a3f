/*
 * Drives the installation progress page. An InstallComponentsMessage sets the text alignment and
 * runs InstallCommand. That command wraps each component in an InstallationItem, starts an install
 * or upgrade for every item in parallel through the installation service, and cleans up once they
 * all finish. IsInstalling, HasPrinters and IsConfigurable are computed and have no setters, so
 * the view learns of status changes only when the command starts or a TOGGLEINSTALLATIONSTATUS
 * message arrives. NextPageCommand and ConfigureDevicesCommand then pass the installed components
 * on to the connect or configuration pages through the messenger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Serilog;

using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.Properties;

namespace WebInstaller.ViewModel
{
    public class InstallationProgressViewModel : ViewModelBase
    {
        private IInstallationService _installationService;
        private IUninstallationService _uninstallationService;

        public const string IsInstallingPropertyName = "IsInstalling";
        public const string HasPrintersPropertyName = "HasPrinters";
        public const string IsConfigurablePropertyName = "IsConfigurable";
        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";

        public bool IsInstalling
        {
            get
            {
                var isOngoing = Items.Any(item => item.IsInstallationOngoing);

                // This getter also copies whether any item is in INSTALLING status into
                // Globals.IsInstalling, which the main window's closing check reads. That flag is
                // refreshed only when this getter runs. It can differ from the returned value,
                // because it tests a status rather than IsInstallationOngoing.
                Globals.IsInstalling = Items.Any(item => item.Status == InstallationStatus.INSTALLING);
                return isOngoing;
            }
        }

        public bool HasPrinters
        {
            get
            {
                // Only printer components that ended INSTALLED or UPGRADEABLE count, and an empty
                // Items gives false.
                return Items.Any(item => item.Component.Type == ComponentType.PRINTER && (item.Status == InstallationStatus.INSTALLED || item.Status == InstallationStatus.UPGRADEABLE));
            }
        }

        public bool IsConfigurable
        {
            get
            {
                // Configuration is offered only when no item is still installing and at least one
                // printer is present.
                return !IsInstalling && HasPrinters;
            }
        }

        public ObservableCollection<InstallationItem> Items { get; set; } = new ObservableCollection<InstallationItem>();
        private RelayCommand<IEnumerable<Component>> _installCommand;
        private RelayCommand _nextPageCommand;
        private RelayCommand _configureDevicesCommand;
        /// <summary>
        /// The alignment starts centred until HorizontalSetter picks a side.
        /// </summary>
        private HorizontalAlignment _horizontalAlignChecker = HorizontalAlignment.Center;
        public InstallationProgressViewModel(IInstallationService installationService, IUninstallationService uninstallationService)
        {
            _installationService = installationService;
            _uninstallationService = uninstallationService;
            RegisterReceivers();
        }

        public void HorizontalSetter()
        {
            // Only the exact setting "ar" gives right alignment; any other language, including an
            // unset one, gives left.
            if (Settings.Default.Language == "ar")
            {
                HorizontalAlignChecker = HorizontalAlignment.Right;
            }
            else
            {
                HorizontalAlignChecker = HorizontalAlignment.Left;
            }
        }

        public HorizontalAlignment HorizontalAlignChecker
        {
            get { return _horizontalAlignChecker; }
            set { Set(HorizontalAlignCheckerPropertyName, ref _horizontalAlignChecker, value); }
        }

        public RelayCommand<IEnumerable<Component>> InstallCommand
        {
            get
            {
                return _installCommand ?? (_installCommand = new RelayCommand<IEnumerable<Component>>(ExecuteInstallCommand));
            }
        }

        /// <summary>
        /// This method is async void, so callers such as HandleInstallComponentsMessage get control
        /// back at the first await and cannot wait for completion.
        /// </summary>
        private async void ExecuteInstallCommand(IEnumerable<Component> components)
        {
            Items.Clear();
            // The property change is raised after clearing and again after filling, so the view
            // rereads the computed flag for the emptied list and then for the new one.
            RaisePropertyChanged(IsInstallingPropertyName);

            foreach (Component c in components.ToList())
            {
                Items.Add(new InstallationItem(c));
            }

            RaisePropertyChanged(IsInstallingPropertyName);

            // The download list is reset before any task starts, so this run begins with an empty
            // list.
            _installationService.ClearDownloadList();

            var tasks = new List<Task>();
            foreach (var item in Items)
            {
                // Each item gets its own thread-pool task and all of them run at once. The choice
                // is made per item from the component's status: UPGRADEABLE components are
                // upgraded and all others are installed.
                tasks.Add(Task.Run(async () =>
                {
                    if (item.Component.Status == InstallationStatus.UPGRADEABLE)
                    {
                        return await _installationService.Upgrade(item);
                    }
                    else
                    {
                        return await _installationService.Install(item);
                    }
                }));
            }

            // This waits for every task. If any task faults, the await rethrows and Clean is not
            // reached.
            await Task.WhenAll(tasks.ToArray());

            await _installationService.Clean();
        }

        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
                {
                    if (IsConfigurable)
                    {
                        // The query is deferred, so it runs again each time it is enumerated, by
                        // both Contains checks below and by whoever reads the message. Each run
                        // clears IsSelected again on the components it yields.
                        IEnumerable<Component> installedItems = Items.Where(i => i.Status == InstallationStatus.INSTALLED || i.Status == InstallationStatus.UPGRADEABLE).Select(i =>
                        {
                            Component newComponent = i.Component;
                            newComponent.IsSelected = false;
                            return newComponent;
                        });

                        // The two checks look at the list independently. With a "Wi-Fi Setup Tool"
                        // item and a separate item whose device model supports Wi-Fi, the
                        // connect-device page is chosen even though no single item meets both
                        // conditions.
                        var isWifiSetup = installedItems.Select(i => i.Name).Contains("Wi-Fi Setup Tool");
                        var isWifiSupported = installedItems.Select(i => i.DeviceModel.IsWifiSupported).Contains(true);
                        
                        if (isWifiSetup && isWifiSupported)
                        {
                            // In both branches the page change is sent before the message that
                            // carries the components.
                            Messenger.Default.Send(new ChangePageMessage(Page.CONNECTDEVICE));
                            Messenger.Default.Send(new ConnectDeviceMessage(installedItems, IsConfigurable));
                        }
                        else
                        {
                            Messenger.Default.Send(new ChangePageMessage(Page.DEVICECONFIGURATION));
                            Messenger.Default.Send(new ConfigureDevicesMessage(installedItems));
                        }
                    }
                    else
                    {
                        // With no installed printers, or while any item is still installing, the
                        // command just returns to the menu.
                        Messenger.Default.Send(new ChangePageMessage(Page.MENU));
                    }
                }));
            }
        }

        public RelayCommand ConfigureDevicesCommand
        {
            get
            {
                return _configureDevicesCommand ?? (_configureDevicesCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send(new ChangePageMessage(Page.DEVICECONFIGURATION));
                    // Unlike NextPageCommand, this takes only INSTALLED items and leaves out
                    // UPGRADEABLE ones. The list is built once, so IsSelected is cleared a single
                    // time.
                    var components = Items.Where(i => i.Status == InstallationStatus.INSTALLED).Select(i => i.Component).ToList();
                    components.ForEach(c =>
                    {
                        c.IsSelected = false;
                    });
                    Messenger.Default.Send(new ConfigureDevicesMessage(components));
                }));
            }
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<InstallComponentsMessage>(this, HandleInstallComponentsMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            // The computed properties have no setters, so after the command starts this message is
            // the only path by which item status changes reach the view.
            if (message == GenericActionMessage.TOGGLEINSTALLATIONSTATUS)
            {
                RaisePropertyChanged(IsInstallingPropertyName);
                RaisePropertyChanged(HasPrintersPropertyName);
                RaisePropertyChanged(IsConfigurablePropertyName);
            }
        }

        private void HandleInstallComponentsMessage(InstallComponentsMessage message)
        {
            HorizontalSetter();
            // Alignment is set before the command runs, so the new items appear in the chosen
            // layout.
            InstallCommand.Execute(message.Components);
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<InstallComponentsMessage>(this);
        }
    }
}
