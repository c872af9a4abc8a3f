using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using WebInstaller.ViewModel;

namespace WebInstaller.Views
{
    /// <summary>
    /// The components of the selected devices. Before installing, the data-collection terms are
    /// shown once for each device with a selected component that collects data.
    /// </summary>
    public partial class ComponentSelectionPage : UserControl
    {
        public ComponentSelectionPage()
        {
            InitializeComponent();
        }

        private async void OnInstallClick(object sender, RoutedEventArgs e)
        {
            var viewModel = (ComponentSelectionViewModel)DataContext;
            var dataCollection = ((ViewModelLocator)Application.Current.Resources["Locator"]).DataCollectionDialogViewModel;
            foreach (var device in viewModel.SelectedDevicesWithDataCollection.ToList())
            {
                dataCollection.Device = device;
                dataCollection.RaisePropertyChanged(DataCollectionDialogViewModel.TitlePropertyName);
                await DialogHost.Show(new DataCollectionDialog(), "MainDialog");
            }
            viewModel.NextPageCommand.Execute(null);
        }
    }
}
