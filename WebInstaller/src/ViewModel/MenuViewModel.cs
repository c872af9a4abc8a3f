/*
 * Backs the main menu. The install, uninstall and maintenance commands each set the shared Globals
 * flags that later pages read, switch the page through a ChangePageMessage, and then ask the next
 * page to load its data. Install and maintenance differ only in Globals.IsForMaintenanceFlow,
 * which DeviceSelectionViewModel uses to choose between listing installed devices and plain
 * discovery, and to pick its next page. The remaining commands open the About and Settings
 * dialogs.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;                           
using WebInstaller.Messages;
using WebInstaller.Views;
using WebInstaller.Utilities;
using WebInstaller.Model;

namespace WebInstaller.ViewModel
{
    public class MenuViewModel : ViewModelBase
    {                

        public const string IsMaintenanceShownPropertyName = "IsMaintenanceShown";
        /// <summary>
        /// Read from settings on each access with no change notification, so a later settings
        /// change is not pushed to the view.
        /// </summary>
        public bool IsMaintenanceShown => !Properties.Settings.Default.UsePredefined;


        public const string IsWindowEnabledPropertyName = "IsWindowEnabled";

        private bool _isWindowEnabled;

        public bool IsWindowEnabled
        {
            get
            {
                return _isWindowEnabled;
            }
            set
            {
                Set(IsWindowEnabledPropertyName, ref _isWindowEnabled, value);
            }
        }
              

        private RelayCommand _startInstallationCommand;
        public RelayCommand StartInstallationCommand
        {
            get
            {
                return _startInstallationCommand
                    ?? (_startInstallationCommand = new RelayCommand(
                    () =>
                    {
                        // The flags are set before the page change and the discovery request, so
                        // the device page already sees a non-maintenance flow when its search
                        // starts.
                        Globals.IsForMaintenanceFlow = false;
                        Messenger.Default.Send(new ChangePageMessage(Page.DEVICESELECTION));
                        Globals.IsUsingInternet = true;                        
                        CommonMessages.SendStartDiscoverDevicesMessage();
                    }));
            }
        }

        private RelayCommand _startUninstallationCommand;

        public RelayCommand StartUninstallationCommand
        {
            get
            {
                return _startUninstallationCommand
                    ?? (_startUninstallationCommand = new RelayCommand(
                    () =>
                    {
                        Globals.IsForMaintenanceFlow = false;
                        Messenger.Default.Send(new ChangePageMessage(Page.COMPONENTUNINSTALLATION));
                        // Uninstall leaves IsUsingInternet as it was; the uninstall page is asked
                        // to load its items right after being switched to.
                        Messenger.Default.Send(GenericActionMessage.RETRIEVEUNINSTALLITEMS);
                    }));
            }
        }

        private RelayCommand _startMaintenanceCommand;

        public RelayCommand StartMaintenanceCommand
        {
            get
            {
                return _startMaintenanceCommand
                    ?? (_startMaintenanceCommand = new RelayCommand(
                    () =>
                    {
                        // Same sequence as installation but with the maintenance flag on, so the
                        // device page lists installed devices first and later moves on to
                        // utilities selection.
                        Globals.IsForMaintenanceFlow = true;
                        Messenger.Default.Send(new ChangePageMessage(Page.DEVICESELECTION));
                        Globals.IsUsingInternet = true;
                        CommonMessages.SendStartDiscoverDevicesMessage();
                    }));
            }
        }


        private RelayCommand _openAboutDialogCommand;

        public RelayCommand OpenAboutDialogCommand
        {
            get
            {
                return _openAboutDialogCommand
                    ?? (_openAboutDialogCommand = new RelayCommand(
                    async () =>
                    {                        
                        // The About dialog goes to the default DialogHost, unlike Settings, which
                        // targets the host named "MainDialog" with a new SettingsDialogViewModel
                        // on each opening.
                        await DialogHost.Show(new AboutDialog());
                    }));
            }
        }
        
        private RelayCommand _openSettingsDialogCommand;
        public RelayCommand OpenSettingsDialogCommand
        {
            get
            {
                return _openSettingsDialogCommand
                    ?? (_openSettingsDialogCommand = new RelayCommand(
                    async () =>
                    {                       
                        await DialogHost.Show(new SettingsDialog() { DataContext = new SettingsDialogViewModel() }, "MainDialog");
                    }));
            }
        }
    }
}
