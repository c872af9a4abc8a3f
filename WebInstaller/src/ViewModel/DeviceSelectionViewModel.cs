/*
 * Backs the device selection page. It fills DiscoveredModels from installed components (in
 * maintenance flow) and from network discovery, lets the user filter and select devices, and hands
 * the selection to the next page. Other view models reach it through Messenger.Default:
 * STARTDISCOVERDEVICES starts a search, TOGGLEDEVICESELECTION refreshes HasSelectedModels, and
 * AddCustomDeviceMessage adds or selects a device. FilterKey, IsFiltering and FilteredDeviceModels
 * work together: typing three or more characters turns filtering on, and the FilteredDeviceModels
 * getter rebuilds its list on each read. Each search owns a CancellationTokenSource stored as the
 * current one, which is cancelled before either page change.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Async;
using System.Windows.Input;
using System.Windows;
using System.Runtime.ExceptionServices;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.Messages;
using WebInstaller.Views;
using LocalizationResources;

namespace WebInstaller.ViewModel
{
    public class DeviceSelectionViewModel : ViewModelBase
    {
        readonly IDiscoveryService _discoveryService;
        readonly IPortManagerService _portService;
        readonly IApiService _apiService;
        readonly IInstallationService _installationService;

        /// <summary>
        /// Cleared at the start of each search; during a search the loops add to it through the
        /// dispatcher.
        /// </summary>
        public ObservableCollection<DeviceModel> DiscoveredModels { get; set; } = new ObservableCollection<DeviceModel>();

        public const string IsSearchingPropertyName = "IsSearching";
        private bool _isSearching = false;

        /// <summary>
        /// True from the start of a search until the newest search finishes or fails.
        /// </summary>
        public bool IsSearching
        {
            get
            {
                return _isSearching;
            }
            set
            {
                Set(IsSearchingPropertyName, ref _isSearching, value);
            }
        }

        public const string IsFilteringPropertyName = "IsFiltering";
        /// <summary>
        /// In this class only ExecuteFilterCommand's toggle sets it to true.
        /// </summary>
        private bool _isFiltering = false;

        public bool IsFiltering 
        {
            get
            {
                return _isFiltering;
            }
            set
            {
                Set(IsFilteringPropertyName, ref _isFiltering, value);
            }
        }        

        public const string FilterKeyPropertyName = "FilterKey";
        private string _filterKey = "";
        /// <summary>
        /// The last FilterKey that FilteredDeviceModels actually filtered with; the setter compares
        /// against it ignoring case.
        /// </summary>
        private string _prevString = "";

        public string FilterKey
        {
            get
            {
                return _filterKey;
            }
            set
            {
                // The value is stored first, then the filter state follows its length. Fewer than
                // three characters turn filtering off, raising FilteredDeviceModels only if it was
                // on. Three or more force it off and let ExecuteFilterCommand toggle it back on,
                // so the toggle always lands on true. For example, typing "l", "la", "lab": the
                // first two leave every device shown, and "lab" narrows the list to names or
                // addresses containing "lab".
                Set(FilterKeyPropertyName, ref _filterKey, value);

                if (_prevString.ToLower() != _filterKey.ToLower() && _filterKey.Length < 3)
                {
                    if (IsFiltering)
                    {
                        IsFiltering = false;
                        RaisePropertyChanged(FilteredDeviceModelsPropertyName);                         
                    }
                    else
                    {
                        IsFiltering = false;
                    }
                }
                else if (_filterKey.Length >= 3)
                {
                    IsFiltering = false;
                    ExecuteFilterCommand();
                }

                // An empty key always ends in the unfiltered list, even when the first branch
                // skipped the notification because the key matched _prevString.
                if(string.IsNullOrEmpty(_filterKey))
                {
                    IsFiltering = false;
                    RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                }
            }
        }

        public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";
        private ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();

        public ObservableCollection<DeviceModel> FilteredDeviceModels
        {
            get
            {
                // Reading the property does the filtering. Matches are devices whose Name or
                // Address contains the key in lower case. _filteredDeviceModels is then updated in
                // place by adding new matches and removing stale ones, compared by CleanName and
                // Address, so the bound collection instance stays the same.
                if (IsFiltering)
                {
                    string searchKey = FilterKey.ToLower();

                    List<DeviceModel> devices = DiscoveredModels.Where(m => m.Name.ToLower().Contains(searchKey) || m.Address.ToLower().Contains(searchKey)).ToList();
                    // Recorded here so the FilterKey setter can tell whether the key changed since
                    // the last filtered read.
                    _prevString = _filterKey;

                    foreach (DeviceModel device in devices)
                    {
                        if(!_filteredDeviceModels.Any(d => d.CleanName.Equals(device.CleanName) && d.Address.Equals(device.Address)))
                        {
                            _filteredDeviceModels.Add(device);
                        }
                    }

                    // Iterates a snapshot because removing from a collection while enumerating it
                    // throws.
                    foreach (DeviceModel device in _filteredDeviceModels.ToList())
                    {
                        if (!devices.Any(d => d.CleanName.Equals(device.CleanName) && d.Address.Equals(device.Address)))
                        {
                            _filteredDeviceModels.Remove(device);
                        }
                    }

                    return _filteredDeviceModels;
                }
                else
                {
                    // An unfiltered read refills the private list with every discovered device, so
                    // the next filtered read starts from the full set and only removes
                    // non-matching entries.
                    _filteredDeviceModels.Clear();

                    foreach (var i in DiscoveredModels)                    
                        _filteredDeviceModels.Add(i);

                    return DiscoveredModels;
                }
            }
            set
            {
                Set(FilteredDeviceModelsPropertyName, ref _filteredDeviceModels, value);
            }
        }

        /// <summary>
        /// Computed from Globals.IsForMaintenanceFlow with no backing field, so
        /// ExecuteSearchCommand raises its change by hand once the flow may have been switched on
        /// the menu.
        /// </summary>
        public bool IsAddCustomDeviceShown
        {
            get
            {
                return !Globals.IsForMaintenanceFlow;
            }
        }

        public const string IsAddCustomDeviceShownPropertyName = "IsAddCustomDeviceShown";
        private RelayCommand _startAddCustomDeviceCommand;

        private RelayCommand _nextPageCommand;
        private RelayCommand _prevPageCommand;
        private RelayCommand _searchCommand;
        private RelayCommand _cancelSearchCommand;
        /// <summary>
        /// Starts as a fresh source so CancelSearchCommand has something to cancel before the first
        /// search; each search replaces it with its own.
        /// </summary>
        private CancellationTokenSource _discoveryCancellationTokenSource = new CancellationTokenSource();
        private RelayCommand _filterCommand;

        public DeviceSelectionViewModel(IDiscoveryService discoveryService, 
                                        IPortManagerService portService,
                                        IApiService apiService,
                                        IInstallationService installationService)
        {
            _discoveryService = discoveryService;
            _portService = portService;
            _apiService = apiService;
            _installationService = installationService;

            RegisterReceivers();
        }

        public ICommand RunDialogCommand
        {
            // Builds a new command on each read; it only opens the add-custom-device dialog.
            get { return new AnotherCommandImplementation(ExecuteRunDialog); }
        }

        private async void ExecuteRunDialog(object o)
        {
            // Shows the add-custom-device view, with its own new view model, in the DialogHost
            // named "MainDialog" and waits until it is closed; the result is the parameter that
            // closed it.
            var result = await MaterialDesignThemes.Wpf.DialogHost.Show(new AddCustomDevice() { DataContext = new AddCustomDeviceViewModel(_portService, _apiService) }, "MainDialog");
            Console.WriteLine("Dialog was closed, the CommandParameter used to close it was: " + (result ?? "NULL"));
        }

        public RelayCommand StartAddCustomDeviceCommand
        {
            get
            {
                return _startAddCustomDeviceCommand
                    ?? (_startAddCustomDeviceCommand = new RelayCommand(
                    () =>
                    {
                        // ExecuteRunDialog is async void and returns here at its first incomplete
                        // await, so the two requests below are broadcast while the dialog is still
                        // open, not after it closes.
                        RunDialogCommand.Execute(null);
                        Messenger.Default.Send(GenericActionMessage.RETRIEVEPORTS);
                        Messenger.Default.Send(GenericActionMessage.RETRIEVECUSTOMDEVICES);
                    }));
            }
        }        

        private void ClosingEventHandler(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            Console.WriteLine("You can intercept the closing event, and cancel here.");
        }


        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand
                    ?? (_nextPageCommand = new RelayCommand(
                    () =>
                    {
                        // Requests cancellation of any running discovery so it does not keep
                        // feeding DiscoveredModels after the selection has been passed on.
                        CancelSearchCommand.Execute(null);
                        // The flow chosen on the menu decides the next page: maintenance goes to
                        // utilities selection, otherwise to component selection, each with the
                        // selected devices.
                        if (Globals.IsForMaintenanceFlow)
                        {
                            Messenger.Default.Send(new ChangePageMessage(Page.UTILITIESSELECTION));
                            Messenger.Default.Send(new RetrieveUtilitiesMessage(SelectedModels));
                        }
                        else
                        {
                            Messenger.Default.Send(new ChangePageMessage(Page.COMPONENTSELECTION));
                            Messenger.Default.Send(new RetrieveComponentsMessage(SelectedModels));
                        }
                    }));
            }
        }

        public RelayCommand PrevPageCommand
        {
            get
            {
                return _prevPageCommand
                    ?? (_prevPageCommand = new RelayCommand(
                    () =>
                    {
                        CancelSearchCommand.Execute(null);
                        // Returning to the menu resets the internet flag that the menu's install
                        // and maintenance commands set to true.
                        Globals.IsUsingInternet = false;
                        Messenger.Default.Send(new ChangePageMessage(Page.MENU));
                    }));
            }
        }

        public RelayCommand SearchCommand
        {
            get
            {
                return _searchCommand
                    ?? (_searchCommand = new RelayCommand(ExecuteSearchCommand));
            }
        }
        

        [HandleProcessCorruptedStateExceptions]
        private async void ExecuteSearchCommand()
        {
            // This search's own source, so a search left running after a cancel never reads a
            // newer search's source.
            var discoveryCancellationTokenSource = new CancellationTokenSource();
            try
            {
                // Clearing the key goes through the setter, which turns filtering off and
                // refreshes the shown list.
                FilterKey = "";
                RaisePropertyChanged(IsAddCustomDeviceShownPropertyName);
                // From here on CancelSearchCommand cancels this search.
                _discoveryCancellationTokenSource = discoveryCancellationTokenSource;
                IsSearching = true;
                DiscoveredModels.Clear();
                // Selection lives on the items, so emptying the list leaves nothing selected and
                // HasSelectedModels must be re-raised.
                RaisePropertyChanged(HasSelectedModelsPropertyName);

                // In maintenance flow, installed devices are listed first; network discovery below
                // still runs afterwards and adds to the same list.
                if (Globals.IsForMaintenanceFlow)
                {
                    var components = await _installationService.GetInstalledList(discoveryCancellationTokenSource.Token, true);

                    List<DeviceModel> installedDevices = new List<DeviceModel>();

                    foreach (var c in components)
                    {
                        // Components without a device model, or whose name contains "WIA", are
                        // skipped, and each device name is taken only once.
                        if(c.DeviceModel != null && !c.Name.Contains("WIA"))
                        {
                            if(!installedDevices.Select(d => d.Name).Contains(c.DeviceModel.Name))
                            {
                                // The series name comes from the API. A device with no series is
                                // dropped; otherwise its image is fetched by series and
                                // "<name>.png", and its address shows the INSTALLED text, which
                                // the filter can also match.
                                c.DeviceModel.Series = new DeviceSeries() { Name = await _apiService.GetSeries(c.DeviceModel.Name) };

                                if(!string.IsNullOrEmpty(c.DeviceModel.Series.Name))
                                {
                                    c.DeviceModel.Image = await _apiService.GetDeviceImage(c.DeviceModel.Series.Name, c.DeviceModel.Name  + ".png");
                                    c.DeviceModel.Address = Resource.INSTALLED;
                                    installedDevices.Add(c.DeviceModel);
                                }
                            }
                        }
                    }

                    foreach (DeviceModel device in installedDevices)
                    {
                        // The collection and its notifications are touched only on the UI thread,
                        // and each added device raises FilteredDeviceModels so the list grows as
                        // it fills.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DiscoveredModels.Add(device);
                            RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                        });
                    }
                }

                // Devices stream in as discovery finds them. Each is added on the UI thread unless
                // Contains finds an equal one, so an installed device listed above is skipped when
                // a discovered one compares equal to it.
                await _discoveryService.GetDevices(discoveryCancellationTokenSource.Token)
                    .ForEachAsync((deviceModel) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (!DiscoveredModels.Contains(deviceModel))
                                DiscoveredModels.Add(deviceModel);

                            RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                        });
                    }).ConfigureAwait(false);

                // After ConfigureAwait(false) this may run off the UI thread. Only the latest search
                // clears the flag, here or after a cancel or an error.
                if (_discoveryCancellationTokenSource == discoveryCancellationTokenSource) IsSearching = false;
            }
            catch (Exception ex)
            {
                // Any exception from the services or the UI updates is logged rather than escaping
                // the async void method.
                Serilog.Log.Error(ex, "Error while trying to search devices");
                if (_discoveryCancellationTokenSource == discoveryCancellationTokenSource) IsSearching = false;
            }
        }

        private bool IsImage(string imageFile)
        {
            if (imageFile == null) 
                return false;

            if (new System.IO.FileInfo(imageFile).Length == 0)
                return false;

            byte[] imageFileBytes = System.IO.File.ReadAllBytes(imageFile);

            List<byte[]> imageSignatures = new List<byte[]>();
            imageSignatures.Add(System.Text.Encoding.ASCII.GetBytes("BM"));            // BMP
            imageSignatures.Add(System.Text.Encoding.ASCII.GetBytes("GIF"));           // GIF
            imageSignatures.Add(new byte[] { 137, 80, 78, 71 });                       // PNG
            imageSignatures.Add(new byte[] { 73, 73, 42 });                            // TIFF
            imageSignatures.Add(new byte[] { 77, 77, 42 });                            // TIFF
            imageSignatures.Add(new byte[] { 255, 216, 255, 224 });                    // JPEG
            imageSignatures.Add(new byte[] { 255, 216, 255, 225 });                    // JPEG CANNON

            return imageSignatures.Any(x => x.SequenceEqual(imageFileBytes.Take(x.Length)));
        }

        public RelayCommand CancelSearchCommand
        {
            get
            {
                return _cancelSearchCommand
                    ?? (_cancelSearchCommand = new RelayCommand(ExecuteCancelSearchCommand));
            }
        }

        private void ExecuteCancelSearchCommand()
        {
            // Cancels whichever search stored its source last; a search whose source was already
            // replaced is not reached, and cancelling twice has no further effect.
            _discoveryCancellationTokenSource.Cancel();
        }

        public RelayCommand FilterCommand
        {
            get
            {
                return _filterCommand
                    ?? (_filterCommand = new RelayCommand(ExecuteFilterCommand));
            }
        }

        private void ExecuteFilterCommand()
        {
            // Toggles filtering. When it turns off while a key is still typed, the key is cleared,
            // and the setter's handling of an empty key keeps filtering off.
            IsFiltering = !IsFiltering;

            if (!IsFiltering && !string.IsNullOrEmpty(FilterKey)) 
                FilterKey = "";

            // Raised in both directions so the view re-reads FilteredDeviceModels, which does the
            // filtering on read.
            RaisePropertyChanged(FilteredDeviceModelsPropertyName); 
        }

        /// <summary>
        /// Selection is read from the items' IsSelected flags on each enumeration, not stored here.
        /// </summary>
        public IEnumerable<DeviceModel> SelectedModels => DiscoveredModels.Where(d => d.IsSelected);


        public const string HasSelectedModelsPropertyName = "HasSelectedModels";
        /// <summary>
        /// Has no change notification of its own; callers raise HasSelectedModelsPropertyName
        /// whenever selection may have changed.
        /// </summary>
        public bool HasSelectedModels => DiscoveredModels.Any(d => d.IsSelected);
        
        
        private void RegisterReceivers()
        {
            // Called from the constructor, so messages reach the view model as soon as it exists.
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<AddCustomDeviceMessage>(this, HandleAddCustomDeviceMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            switch (message)
            {
                case GenericActionMessage.STARTDISCOVERDEVICES: SearchCommand.Execute(null); break;
                case GenericActionMessage.TOGGLEDEVICESELECTION: RaisePropertyChanged(HasSelectedModelsPropertyName); break;
            }
        }

        public void HandleAddCustomDeviceMessage(AddCustomDeviceMessage message)
        {
            // A new device arrives already selected, and both the list and HasSelectedModels are
            // refreshed; a device already listed is instead marked selected wherever it compares
            // equal.
            if(!DiscoveredModels.Contains(message.DeviceModel))
            {
                message.DeviceModel.IsSelected = true;
                DiscoveredModels.Add(message.DeviceModel);
                RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                RaisePropertyChanged(HasSelectedModelsPropertyName);
            }
            else
            {
                foreach (var d in DiscoveredModels)
                {
                    if (d.Equals(message.DeviceModel))
                        d.IsSelected = true;
                }
            }
        } 

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<AddCustomDeviceMessage>(this);
        }
    }
}
