using System.ComponentModel;
using System.IO;
using System.Windows;
using MaterialDesignThemes.Wpf;
using WebInstaller.ViewModel;
using WebInstaller.Views;

namespace WebInstaller
{
    /// <summary>
    /// Hosts the pages and the dialogs; the licence is shown first.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Declining ends the program; accepting closes the dialog and leaves the menu page.
            await DialogHost.Show(new LicenseAgreementDialog
            {
                DataContext = new LicenseAgreementDialogViewModel(Path.Combine("Resources", "License.rtf"))
            }, "MainDialog");
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            ((MainViewModel)DataContext).ClosingCommand.Execute(e);
        }
    }
}
