/*
 * Holds the dialog's inputs and decides when they form a complete device. Every setter that CanAdd
 * reads also raises CanAdd's change, so bindings re-evaluate it after each edit. The port list and
 * the model catalogue are filled only when RETRIEVEPORTS or RETRIEVECUSTOMDEVICES arrives through
 * the messenger, which this instance joins when constructed and leaves when the dialog closes by
 * Add or Cancel.
 */
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using Serilog;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// Backs the "add custom device" dialog: the user picks a supported model and either an
    /// installed port or an IP address, and the device is added to the device page.
    /// </summary>
    public class AddCustomDeviceViewModel : ViewModelBase
    {
        private readonly IPortManagerService _portService;
        private readonly IApiService _apiService;

        public const string PortsPropertyName = "Ports";
        private IList<PortInfo> _ports = new List<PortInfo>();

        public const string ModelsPropertyName = "Models";
        private IList<DeviceModel> _models = new List<DeviceModel>();

        public const string SelectedModelPropertyName = "SelectedModel";
        private DeviceModel _selectedModel;

        public const string SelectedPortPropertyName = "SelectedPort";
        private PortInfo _selectedPort;

        public const string IPAddressPropertyName = "IPAddress";
        /// <summary>
        /// Starts empty rather than null; CanAdd still treats null as empty.
        /// </summary>
        private string _ipAddress = "";

        public const string IsUsingIPAddressPropertyName = "IsUsingIPAddress";
        private bool _isUsingIPAddress;

        /// <summary>
        /// CanAdd is computed, so each setter it depends on raises this name by hand.
        /// </summary>
        public const string CanAddPropertyName = "CanAdd";

        private RelayCommand _addCommand;
        private RelayCommand _cancelCommand;

        public AddCustomDeviceViewModel(IPortManagerService portService, IApiService apiService)
        {
            _portService = portService;
            _apiService = apiService;
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
        }

        public IList<PortInfo> Ports
        {
            get { return _ports; }
            set { Set(PortsPropertyName, ref _ports, value); }
        }

        public IList<DeviceModel> Models
        {
            get { return _models; }
            set { Set(ModelsPropertyName, ref _models, value); }
        }

        public DeviceModel SelectedModel
        {
            get { return _selectedModel; }
            set
            {
                Set(SelectedModelPropertyName, ref _selectedModel, value);
                RaisePropertyChanged(CanAddPropertyName);
            }
        }

        public PortInfo SelectedPort
        {
            get { return _selectedPort; }
            set
            {
                Set(SelectedPortPropertyName, ref _selectedPort, value);
                RaisePropertyChanged(CanAddPropertyName);
            }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
            set
            {
                Set(IPAddressPropertyName, ref _ipAddress, value);
                RaisePropertyChanged(CanAddPropertyName);
            }
        }

        /// <summary>
        /// The device is reached at the IP address when set, otherwise through the selected port.
        /// </summary>
        public bool IsUsingIPAddress
        {
            get { return _isUsingIPAddress; }
            set
            {
                Set(IsUsingIPAddressPropertyName, ref _isUsingIPAddress, value);
                RaisePropertyChanged(CanAddPropertyName);
            }
        }

        public bool CanAdd => SelectedModel != null &&
            (IsUsingIPAddress ? System.Net.IPAddress.TryParse(IPAddress?.Trim() ?? "", out _) : SelectedPort != null);

        /// <summary>
        /// Created on first use without a CanExecute, so ExecuteAddCommand repeats the CanAdd check
        /// itself.
        /// </summary>
        public RelayCommand AddCommand
            => _addCommand ?? (_addCommand = new RelayCommand(ExecuteAddCommand));

        public RelayCommand CancelCommand
            => _cancelCommand ?? (_cancelCommand = new RelayCommand(Close));

        /// <summary>
        /// Sends a copy of the chosen model at the chosen address, so the catalogue entry stays
        /// as it is, then closes the dialog.
        /// </summary>
        private void ExecuteAddCommand()
        {
            if (!CanAdd)
            {
                // Incomplete input sends nothing and leaves the dialog open.
                return;
            }
            var device = (DeviceModel)SelectedModel.Clone();
            // The same trimmed text that CanAdd parsed; for a port its Name becomes the address.
            device.Address = IsUsingIPAddress ? IPAddress.Trim() : SelectedPort.Name;
            Log.Information("Adding custom device {DeviceName} {DeviceAddress}", device.CleanName, device.Address);
            Messenger.Default.Send(new AddCustomDeviceMessage(device));
            Close();
        }

        private void Close()
        {
            // Unregistering first, so requests sent after closing no longer reach this instance.
            Messenger.Default.Unregister<GenericActionMessage>(this);
            // A null target routes the command from the element with keyboard focus, closing the
            // dialog host around it.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// async void to fit the messenger's Action; a failure of the supported-device call is not
        /// reported back to the sender.
        /// </summary>
        private async void HandleGenericMessage(GenericActionMessage message)
        {
            // Other message values are ignored.
            switch (message)
            {
                case GenericActionMessage.RETRIEVEPORTS:
                    Ports = _portService.GetInstalledPorts();
                    break;
                case GenericActionMessage.RETRIEVECUSTOMDEVICES:
                    // Models is replaced only after the call completes, which raises its change
                    // for the list.
                    Models = (await _apiService.GetSupportedDevices()).ToList();
                    break;
            }
        }
    }
}
