using System.Windows;
using System.Windows.Controls;
using WebInstaller.ViewModel;

namespace WebInstaller.Views
{
    /// <summary>
    /// Language, package folder and SNMP settings. The password boxes cannot be bound, so they hand
    /// themselves to the SNMP settings' commands.
    /// </summary>
    public partial class SettingsDialog : UserControl
    {
        public SettingsDialog()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) => OnSettingsChanged();
        }

        private SNMPSettingsViewModel Settings => (DataContext as SettingsDialogViewModel)?.SNMPSettingsVM;

        private void OnSettingsChanged()
        {
            if (Settings == null)
            {
                return;
            }
            authenticationPassword.Password = Settings.AuthenticationPassword;
            privacyPassword.Password = Settings.PrivacyPassword;
            ShowVersion();
            Settings.PropertyChanged += (sender, e) => ShowVersion();
        }

        /// <summary>
        /// IsV1V2 follows Version without a change notification of its own.
        /// </summary>
        private void ShowVersion()
        {
            useV1V2.IsChecked = Settings.IsV1V2;
            useV3.IsChecked = !Settings.IsV1V2;
            v1Settings.Visibility = Settings.IsV1V2 ? Visibility.Visible : Visibility.Collapsed;
            v3Settings.Visibility = Settings.IsV1V2 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnAuthenticationPasswordChanged(object sender, RoutedEventArgs e)
        {
            Settings?.AuthenticationPasswordChangedCommand.Execute(sender);
        }

        private void OnPrivacyPasswordChanged(object sender, RoutedEventArgs e)
        {
            Settings?.PrivacyPasswordChangedCommand.Execute(sender);
        }
    }
}
