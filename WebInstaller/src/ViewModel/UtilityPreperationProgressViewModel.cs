/*
 * Tracks the preparation of a set of utilities, with one progress item per utility. Work arrives
 * as a PrepareUtilitiesMessage on the MvvmLight Messenger. The handler sets text alignment from
 * the saved language, then runs PrepareCommand, which rebuilds Items and starts
 * IUtilityService.Prepare for each item on the thread pool. IsPreparing is computed from the items
 * and re-announced whenever a TOGGLEUTILITYPREPARATIONSTATUS message arrives. NextPageCommand
 * requests the menu page.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Microsoft.Win32;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

using Ookii.Dialogs.Wpf;

using Serilog;

using WebInstaller.Services;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Properties;

namespace WebInstaller.ViewModel
{
    public class UtilityPreperationProgressViewModel : ViewModelBase
    {
        private IUtilityService _utilityService;

        public ObservableCollection<UtilityPreparationItem> Items { get; set; } = new ObservableCollection<UtilityPreparationItem>();

        public const string IsPreparingPropertyName = "IsPreparing";

        /// <summary>
        /// Has no backing field. It is true while any item reports IsPreparationOngoing, and false
        /// for an empty list. Bindings refresh only when HandleGenericMessage raises the change.
        /// </summary>
        public bool IsPreparing
        {
            get
            {
                return Items.Any(item => item.IsPreparationOngoing);
            }
        }

        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";
        HorizontalAlignment _horizontalAlignChecker;

        public UtilityPreperationProgressViewModel(IUtilityService utilityService)
        {
            _utilityService = utilityService;
            // Registers with Messenger.Default so that prepare requests and status toggles sent
            // elsewhere reach this instance.
            RegisterReceivers();
        }

        public void HorizontalSetter()
        {
            if (Settings.Default.Language == "ar")
                HorizontalAlignChecker = HorizontalAlignment.Right;
            else
                HorizontalAlignChecker = HorizontalAlignment.Left;
        }

        public HorizontalAlignment HorizontalAlignChecker
        {
            get
            {
                return _horizontalAlignChecker;
            }

            set
            {
                Set(ref _horizontalAlignChecker, value);
            }
        }

        private RelayCommand<IEnumerable<Utility>> _prepareCommand;

        public RelayCommand<IEnumerable<Utility>> PrepareCommand
            => _prepareCommand ?? (_prepareCommand = new RelayCommand<IEnumerable<Utility>>(ExecutePrepareCommand));

        private void ExecutePrepareCommand(IEnumerable<Utility> utilities)
        {
            Items.Clear();
            // ToList enumerates the source once before the items are built. Items is cleared
            // first, so a second request replaces the previous list instead of appending to it.
            foreach (Utility utility in utilities.ToList())
            {
                Items.Add(new UtilityPreparationItem(utility));
            }

            foreach (UtilityPreparationItem item in Items)
            {
                // Each task is started and not awaited, so the command returns at once and the
                // items prepare concurrently. IsPreparing reflects their progress only after a
                // toggle message is received.
                Task.Run(async () =>
                {
                    await _utilityService.Prepare(item);
                });
            }
        }

        private RelayCommand _nextPageCommand;

        public RelayCommand NextPageCommand
            => _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
            {
                Messenger.Default.Send(new ChangePageMessage(Page.MENU));
            }));

        #region Messaging

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<PrepareUtilitiesMessage>(this, HandlePrepareUtilitiesMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            switch (message)
            {
                // Any other action is ignored by this view model.
                case GenericActionMessage.TOGGLEUTILITYPREPARATIONSTATUS:
                    RaisePropertyChanged(IsPreparingPropertyName);
                    break;
                default:
                    break;
            }
        }

        private void HandlePrepareUtilitiesMessage(PrepareUtilitiesMessage message)
        {
            // Alignment is refreshed on each request, so a language saved since the last run is
            // picked up.
            HorizontalSetter();
            PrepareCommand.Execute(message.Utilities);
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<PrepareUtilitiesMessage>(this);
        }

        #endregion
    }
}
