/*
 * Drives the packaging progress page. A PackageComponentsMessage sets the text alignment and runs
 * PackageCommand, which wraps each component in a PackagingItem and hands the whole collection to
 * the packaging service in one call. The path that call returns is kept for OpenFolderCommand,
 * which shows it in Explorer. The status properties are computed from Items and have no setters,
 * so the view is told to reread them only when a TOGGLEPACKAGINGSTATUS message arrives. This view
 * model writes no Globals flag, and its next-page command always returns to the menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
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
    public class PackagingProgressViewModel : ViewModelBase
    {
        private IPackagingService _packagingService;

        public const string IsPackagingPropertyName = "IsPackaging";
        public const string IsAllPackagedPropertyName = "IsAllPackaged";
        public const string IsAllPackagedWithoutFailedPropertyName = "IsAllPackagedWithoutFailed";
        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";



        /// <summary>
        /// Until HorizontalSetter runs, the alignment is Left, because Left is the enum's zero
        /// value.
        /// </summary>
        private HorizontalAlignment _horizontalAlignChecker;
        public ObservableCollection<PackagingItem> Items { get; set; } = new ObservableCollection<PackagingItem>();
        private RelayCommand _nextPageCommand;
        private RelayCommand<IEnumerable<Component>> _packageCommand;
        private RelayCommand _openFolderCommand;
        /// <summary>
        /// This is assigned only when packaging returns normally. After a failure it keeps null or
        /// the previous run's path.
        /// </summary>
        private string OutputFolder { get; set; }

        /// <summary>
        /// True while any item is still being packaged; an empty list gives false.
        /// </summary>
        public bool IsPackaging { get { return Items.Any(item => item.IsPackagingOngoing); } }
        /// <summary>
        /// True once every item is packaged or failed; an empty Items gives false.
        /// </summary>
        public bool IsAllPackaged { get { return Items.Any() && Items.All(item => item.Status == PackagingStatus.PACKAGED || item.Status == PackagingStatus.FAILED); } }
        /// <summary>
        /// True when every item packaged and none failed; an empty Items gives false.
        /// </summary>
        public bool IsAllPackagedWithoutFailed { get { return Items.Any() && Items.All(item => item.Status == PackagingStatus.PACKAGED); } }

        public PackagingProgressViewModel(IPackagingService packagingService)
        {
            _packagingService = packagingService;
            RegisterReceivers();
        }



        public void HorizontalSetter()
        {
            // Only the exact setting "ar" gives right alignment; every other value gives left.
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

        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send(new ChangePageMessage(Page.MENU));
                }));
            }
        }

        public RelayCommand<IEnumerable<Component>> PackageCommand
        {
            get
            {
                return _packageCommand ?? (_packageCommand = new RelayCommand<IEnumerable<Component>>(ExecutePackageCommand));
            }
        }

        /// <summary>
        /// This method is async void, so the caller returns at the first await. Any exception from
        /// building the items or from packaging is logged here rather than passed on.
        /// </summary>
        private async void ExecutePackageCommand(IEnumerable<Component> components)
        {
            try
            {
                // Items is cleared and rebuilt, so only this request's components are shown and
                // packaged.
                Items.Clear();
                foreach (Component c in components.ToList())
                {
                    Items.Add(new PackagingItem(c));
                }

                // The service receives Items itself rather than a copy, together with the
                // PackagingItem objects the page lists.
                OutputFolder = await _packagingService.Package(Items);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when packaging components");
            }
        }

        public RelayCommand OpenFolderCommand
        {
            get
            {
                return _openFolderCommand ?? (_openFolderCommand = new RelayCommand(ExecuteOpenFolderCommand));
            }
        }

        private void ExecuteOpenFolderCommand()
        {
            try
            {
                // Explorer's /select, switch opens the containing folder with the given path
                // highlighted. If OutputFolder is null, the argument is just "/select,".
                Process.Start("explorer.exe", "/select," + OutputFolder);
            }
            catch (Exception ex)
            {
                // A failure to start Explorer is only logged; nothing is shown on the page.
                Log.Error(ex, "Error while opening output folder: " + OutputFolder);
            }
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<PackageComponentsMessage>(this, HandlePackageComponentsMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            // These three properties are computed and have no setters, so this raise is how
            // packaging progress reaches the view.
            if (message == GenericActionMessage.TOGGLEPACKAGINGSTATUS)
            {
                RaisePropertyChanged(IsPackagingPropertyName);
                RaisePropertyChanged(IsAllPackagedPropertyName);
                RaisePropertyChanged(IsAllPackagedWithoutFailedPropertyName);
            }
        }

        private void HandlePackageComponentsMessage(PackageComponentsMessage message)
        {
            HorizontalSetter();
            PackageCommand.Execute(message.Components);
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<PackageComponentsMessage>(this);
        }
    }
}
