/*
 * Drives the license agreement dialog. The constructor reads the RTF file at the given path into
 * RTFDocument and sets the title, button text and scroll direction. The two commands either close
 * the dialog or end the program. The title can later be replaced by a GetTitleMessage from the
 * default messenger, which is registered first thing in the constructor.
 */
using System.IO;
using System.Windows;
using System.Globalization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using WebInstaller.Messages;
using LocalizationResources;

namespace WebInstaller.ViewModel
{
    public class LicenseAgreementDialogViewModel : ViewModelBase
    {
        public string RTFDocument { get; set; }

        public const string IsLot4PropertyName = "IsLot4";
        public Visibility _isLot4;

        public Visibility IsLot4
        {
            get
            {
                return _isLot4;
            }
            set
            {
                Set(IsLot4PropertyName, ref _isLot4, value);
            }
        }

        public const string OKButtonropertyName = "OKButton";
        public string _oKButton;

        public string OKButton
        {
            get
            {
                return _oKButton;
            }
            set
            {
                Set(OKButtonropertyName, ref _oKButton, value);
            }
        }

        public const string TitlePropertyName = "Title";
        public string _title;

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                Set(TitlePropertyName, ref _title, value);
            }
        }


        public const string ScrollBarFlowDirectionPropertyName = "ScrollBarFlowDirection";
        private FlowDirection _scrollBarFlowDirection;

        public FlowDirection ScrollBarFlowDirection
        {
            get
            {
                return _scrollBarFlowDirection;
            }
            set
            {
                Set(ScrollBarFlowDirectionPropertyName, ref _scrollBarFlowDirection, value);
            }
        }

        public LicenseAgreementDialogViewModel(string rtfLocation)
        {
            RegisterReceivers();

            // A path containing "LOT4" hides the IsLot4 element, uses OK and leaves Title unset;
            // any other path gets the license agreement title and an Accept button.
            if (rtfLocation.Contains("LOT4"))
            {
                IsLot4 = Visibility.Hidden;
                OKButton = Resource.OK;
            }
            else
            {
                Title = Resource.LICENSE_AGREEMENT;
                OKButton = Resource.ACCEPT;
            }

            // Arabic UI cultures get a right-to-left scroll bar. The field is set directly,
            // without change notification, while the view model is still being built.
            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
            {
                _scrollBarFlowDirection = FlowDirection.RightToLeft;
            }
            else
            {
                _scrollBarFlowDirection = FlowDirection.LeftToRight;
            }

            // The whole file is read as text; File.ReadAllText throws if the path does not exist,
            // so construction fails.
            RTFDocument = File.ReadAllText(rtfLocation);
        }

        private RelayCommand _declineCommand;
        private RelayCommand _acceptCommand;

        public RelayCommand DeclineCommand
        {
            get
            {
                return _declineCommand
                    ?? (_declineCommand = new RelayCommand(ExecuteDeclineCommand));
            }
        }

        private void ExecuteDeclineCommand()
        {
            // Declining ends the whole process with exit code 0 instead of returning to the
            // installer.
            System.Environment.Exit(0);
        }

        public RelayCommand AcceptCommand
        {
            get
            {
                return _acceptCommand
                    ?? (_acceptCommand = new RelayCommand(ExecuteAcceptCommand));
            }
        }

        private void ExecuteAcceptCommand()
        {
            // Closes the enclosing DialogHost through its routed close command; with a null target
            // WPF routes it from the element that has keyboard focus.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GetTitleMessage>(this, GetTitleMessage);
        }

        private void GetTitleMessage(GetTitleMessage message)
        {
            // Overwrites whatever title the constructor chose, including the LOT4 case where none
            // was set.
            Title = message.Message;
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GetTitleMessage>(this);
        }
    }
}
