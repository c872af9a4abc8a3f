/*
 * Drives the uninstallation progress page. An UninstallMessage clears the restart choice, sets the
 * text alignment and runs UninstallCommand, which wraps each component in an UninstallationItem
 * and uninstalls them one after another. IsUninstalling is computed from the items and also copied
 * into Globals.IsUninstalling, which the main window reads to refuse closing. A
 * TOGGLEUNINSTALLATIONSTATUS message makes the view reread it. NextPageCommand asks the service
 * for a restart when IsRestartEnabled is set, then returns to the menu.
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
    public class UninstallationProgressViewModel : ViewModelBase
    {
        private IUninstallationService _uninstallService;

        public const string IsUninstallingPropertyName = "IsUninstalling";
        public const string IsRestartEnabledPropertyName = "IsRestartEnabled";

        private bool _isRestartEnabled;
        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";



        /// <summary>
        /// Until HorizontalSetter runs, the alignment is Left, the enum's zero value.
        /// </summary>
        private HorizontalAlignment _horizontalAlignChecker;
        public bool IsUninstalling
        {
            get
            {
                var isOngoing = Items.Any(item => item.IsUninstallationOngoing);
                // The global flag gets the same value this getter returns, but only when the
                // getter runs, for example after the TOGGLEUNINSTALLATIONSTATUS raise.
                Globals.IsUninstalling = isOngoing;
                return isOngoing;
            }
        }

        public bool IsRestartEnabled
        {
            get { return _isRestartEnabled; }
            set { Set(IsRestartEnabledPropertyName, ref _isRestartEnabled, value); }
        }

        public ObservableCollection<UninstallationItem> Items { get; set; } = new ObservableCollection<UninstallationItem>();

        private RelayCommand<IEnumerable<Component>> _uninstallCommand;
        private RelayCommand _nextPageCommand;

        public UninstallationProgressViewModel(IUninstallationService uninstallService)
        {
            _uninstallService = uninstallService;
            RegisterReceivers();
        }



        public void HorizontalSetter()
        {
            // Only the exact setting "ar" gives right alignment; any other language gives left.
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

        public RelayCommand<IEnumerable<Component>> UninstallCommand
        {
            get { return _uninstallCommand ?? (_uninstallCommand = new RelayCommand<IEnumerable<Component>>(ExecuteUninstallCommand)); }
        }

        /// <summary>
        /// This method is async void, so HandleUninstallMessage regains control at the first await
        /// and does not wait for the uninstalls.
        /// </summary>
        private async void ExecuteUninstallCommand(IEnumerable<Component> components)
        {
            // Every item is created before any uninstall starts, so the page lists all the
            // components from the outset.
            Items.Clear();
            foreach (Component c in components.ToList())
            {
                Items.Add(new UninstallationItem(c));
            }

            // Each uninstall is awaited before the next one starts, so only one Uninstall call
            // runs at a time, unlike the parallel installs. Task.Run moves each call onto the
            // thread pool.
            foreach (var item in Items)
            {
                await Task.Run(async () =>
                {
                    await _uninstallService.Uninstall(item);
                });
            }
        }

        public RelayCommand NextPageCommand
        {
            get {
                return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
                {
                    if (IsRestartEnabled)
                    {
                        // The restart request is made before the page-change message is sent.
                        _uninstallService.InitiateRestart();
                    }
                    Messenger.Default.Send(new ChangePageMessage(Page.MENU));
                }));
            }
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<UninstallMessage>(this, HandleUninstallMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            if (message == GenericActionMessage.TOGGLEUNINSTALLATIONSTATUS)
            {
                // IsUninstalling has no setter, so this raise is the only signal that makes the
                // view reread it and refresh the global flag.
                RaisePropertyChanged(IsUninstallingPropertyName);
            }
        }

        private void HandleUninstallMessage(UninstallMessage message)
        {
            // The flag is reset on every new run, so a restart choice from an earlier uninstall
            // does not carry over to this one.
            IsRestartEnabled = false;
            HorizontalSetter();
            UninstallCommand.Execute(message.Components);
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<UninstallMessage>(this);
        }
    }
}
