/*
 * Holds the main window's state. Other view models change the visible page, the text flow
 * direction and the snackbar messages by sending ChangePageMessage, ChangeFlowMessage and
 * PopupMessage. The receivers registered in the constructor apply these to SelectedPage,
 * FlowDirection and MessageQueue. ClosingCommand cancels window closing while the Globals install
 * or uninstall flags are set, and ShowLogsCommand opens the newest log file in Notepad.
 */
using System;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Services;
using LocalizationResources;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace WebInstaller.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel(IMessagingService messagingService)
        {
            _messagingService = messagingService;
            RegisterReceivers();
        }

        private readonly IMessagingService _messagingService;

        public const string SelectedPagePropertyName = "SelectedPage";
        /// <summary>
        /// This is the index of the page to show; in this class it changes only through
        /// ChangePageMessage.
        /// </summary>
        private int _selectedPage;

        public const string FlowDirectionPropertyName = "FlowDirection";
        private FlowDirection _flowDirection;

        private RelayCommand<CancelEventArgs> _closingCommand;
        private RelayCommand _showLogsCommand;

        public int SelectedPage
        {
            get { return _selectedPage; }
            set { Set(SelectedPagePropertyName, ref _selectedPage, value); }
        }

        public FlowDirection FlowDirection
        {
            get { return _flowDirection; }
            set { Set(FlowDirectionPropertyName, ref _flowDirection, value); }
        }

        public ISnackbarMessageQueue MessageQueue { get; set; } = new SnackbarMessageQueue();

        public RelayCommand<CancelEventArgs> ClosingCommand
        {
            get
            {
                return _closingCommand ?? (_closingCommand = new RelayCommand<CancelEventArgs>(ExecuteClosingCommand));
            }
        }

        private void ExecuteClosingCommand(CancelEventArgs parameter)
        {
            // Installation is checked first, so when both flags are set only the installation
            // message shows. When neither flag is set, Cancel is left as it was passed in.
            if (Globals.IsInstalling)
            {
                _messagingService.ShowMessage(Resource.ONGOING_INSTALLATION);
                parameter.Cancel = true;
            }
            else if (Globals.IsUninstalling)
            {
                _messagingService.ShowMessage(Resource.ONGOING_UNINSTALLATION);
                parameter.Cancel = true;
            }
        }

        public RelayCommand ShowLogsCommand
        {
            get
            {
                return _showLogsCommand ?? (_showLogsCommand = new RelayCommand(ExecuteShowLogsCommand));
            }
        }

        private void ExecuteShowLogsCommand()
        {
            // The relative "logs" path resolves against the current working directory; with no such
            // folder there is nothing to show.
            if (!Directory.Exists("logs")) return;
            // The files are sorted newest first by last write time. The sequence is deferred, so
            // Count and First each enumerate the folder and sort it again.
            var files = Directory.EnumerateFiles("logs", "*.log").OrderByDescending(f => new FileInfo(f).LastWriteTime);

            if (files.Count() > 0)
            {
                var lastModified = files.First();
                // The first entry is the log written most recently, for example a log touched an
                // hour ago is chosen over one from the day before.
                Process.Start("notepad.exe", lastModified);
            }
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<ChangePageMessage>(this, HandleChangePageMessage);
            Messenger.Default.Register<PopupMessage>(this, HandlePopupMessage);
            Messenger.Default.Register<ChangeFlowMessage>(this, HandleChangeFlowMessage);
        }

        private void HandleChangePageMessage(ChangePageMessage message)
        {
            // Set raises a change only when the index differs, so asking for the current page
            // again sends no notification.
            SelectedPage = message.Page;
        }

        private void HandlePopupMessage(PopupMessage message)
        {
            // The OK action has an empty handler, so pressing it only dismisses the snackbar.
            this.MessageQueue.Enqueue(message.Message, "OK", () => { });
        }

        private void HandleChangeFlowMessage(ChangeFlowMessage message)
        {
            // Only the exact text "rtl" switches to right-to-left; any other value, null included,
            // gives left-to-right.
            if(message.Message == "rtl") { FlowDirection = FlowDirection.RightToLeft; }
            else { FlowDirection = FlowDirection.LeftToRight; }
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<PopupMessage>(this);
        }
    }
}
