/*
 * Represents a detected device with its component and utility lists, and supports both selecting
 * the device itself and select-all over its items. Selecting the device broadcasts
 * TOGGLEDEVICESELECTION. Selection and checkable messages from any Component make every
 * DeviceModel re-raise IsAllSelected, whose getter recomputes from the current lists. Display text
 * combines the unescaped name with an address localized for Arabic cultures. Equality uses name,
 * series and address, and Clone makes a shallow copy.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class DeviceModel : ViewModelBase, ICloneable, IEquatable<DeviceModel>
    {
        private RelayCommand _selectCommand;
        private RelayCommand _selectAllCommand;

        public const string IsSelectedPropertyName = "IsSelected";
        private bool _isSelected;
        
        public const string IsAllSelectedPropertyName = "IsAllSelected";

        public DeviceModel(string name, string address, string hardwareId = "", string image = "", bool isSelected = false)
        {
            this.Name = name;
            this.Address = address;
            this.HardwareId = hardwareId;
            // Assigned through the property, so constructing with this overload sends a
            // device-selection message even when the value is false.
            this.IsSelected = isSelected;
            this.Image = image;
            this.RegisterReceivers();
        }

        public DeviceModel()
        {
            // Leaves IsSelected at false without sending any message. Clone builds its copy
            // through this constructor.
            RegisterReceivers();
        }

        public string Name { get; set; }
        public string DeviceId { get; set; }
        public string Address { get; set; }
        public string HardwareId { get; set; }
        public string Image { get; set; }
        public DeviceType Type { get; set; }
        public bool IsWifiAutoSetupCapable { get; set; }
        public bool IsWifiSupported { get; set; }
        public DeviceSeries Series { get; set; }
        public ObservableCollection<Component> Components { get; set; } = new ObservableCollection<Component>();
        public ObservableCollection<Utility> Utilities { get; set; } = new ObservableCollection<Utility>();

        public RelayCommand IsSelectedCommand { get; private set; }

        public bool ShowSeries { get { return false; } }

        public string DisplayName { get { return this.CleanName + " (" + this.DisplayAddress + ")"; } }

        public string DisplayAddress
        {
            get
            {
                // Checks the current culture, not the UI culture. For language "ar" the digits and
                // dots are converted; otherwise the address is returned unchanged.
                if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                {
                    return ToIndicDigits(this.Address);
                }
                return this.Address;
            }
        }


        public string CleanName
        {
            get
            {
                // Undoes percent-escaping, e.g. "A%20B" displays as "A B".
                return Uri.UnescapeDataString(this.Name);
            }
        }

        public bool IsNetwork
        {
            get
            {
                // An empty or null address counts as a network device. Otherwise only an IPv4 or
                // IPv6 literal does, so a port name such as USB001 returns false.
                if (string.IsNullOrEmpty(Address))
                {
                    return true;
                }

                if (IPAddress.TryParse(Address, out IPAddress ip))
                {

                    switch (ip.AddressFamily)
                    {
                        case System.Net.Sockets.AddressFamily.InterNetwork:
                            return true;
                        case System.Net.Sockets.AddressFamily.InterNetworkV6:
                            return true;
                    }
                  }

                return false;
            }
        }
        private string ToIndicDigits(string input)
        {
            // Maps the ASCII digits to Arabic-Indic digits and the dot to the Arabic decimal
            // separator; every other character passes through unchanged.
            return input
                .Replace('0', '٠')
                .Replace('1', '١')
                .Replace('2', '٢')
                .Replace('3', '٣')
                .Replace('4', '٤')
                .Replace('5', '٥')
                .Replace('6', '٦')
                .Replace('7', '٧')
                .Replace('8', '٨')
                .Replace('9', '٩')
                .Replace('.', '٫');
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                this.Set(IsSelectedPropertyName, ref _isSelected, value);
                // Sent on every assignment, whether or not the value changed.
                SendToggleDeviceSelectionMessage();
            }
        }

        public bool IsAllSelected
        {
            get
            {
                // Utilities take priority: if the device has any, only they count; otherwise the
                // components decide.
                if (this.Utilities.Count() == 0)
                {
                    var allCompsDisabled = this.Components.All(c => !c.IsEnabled);
                    // Components count as all selected when each is selected or uncheckable, at
                    // least one exists, and not all are disabled. For example, one selected
                    // component and one installed component give true, while an empty list gives
                    // false.
                    return this.Components.All(c => c.IsSelected || !c.IsCheckable) 
                        && this.Components.Count() > 0
                        && !allCompsDisabled;
                }
                else
                {
                    // Same rule for utilities, but without the disabled check.
                    return this.Utilities.All(u => u.IsSelected || !u.IsCheckable)
                        && this.Utilities.Count() > 0;
                }
            }

            set
            {
                // The assigned value is ignored. Setting only raises a change notification so that
                // bindings re-read the computed getter.
                this.RaisePropertyChanged(IsAllSelectedPropertyName);
            }
        }

        public RelayCommand SelectCommand
        {
            get
            {
                return _selectCommand
                    ?? (_selectCommand = new RelayCommand(ExecuteSelectCommand));
            }
        }

        private void ExecuteSelectCommand()
        {
            this.IsSelected = !this.IsSelected;
        }

        public RelayCommand SelectAllCommand
        {
            get
            {
                return _selectAllCommand
                    ?? (_selectAllCommand = new RelayCommand(ExecuteSelectAllCommand));
            }
        }

        public void ExecuteSelectAllCommand()
        {
            // The target is the inverse of the current aggregate. When everything checkable is
            // already selected, this clears them; otherwise it selects them all.
            bool isSelected = !this.IsAllSelected;

            if (this.Utilities.Count() == 0)
            {
                foreach (var c in this.Components)
                {
                    // Each assignment sends component selection messages, and those make every
                    // DeviceModel raise IsAllSelected. The raise after the loops refreshes
                    // bindings once all items are updated, in either branch.
                    if (c.IsCheckable)
                        c.IsSelected = isSelected;
                }
            }
            else
            {
                foreach (var u in this.Utilities)
                {
                    if (u.IsCheckable)
                        u.IsSelected = isSelected;
                }
            }

            this.RaisePropertyChanged(IsAllSelectedPropertyName);
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, this.HandleGenericMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            // Messages are not filtered by sender, so a change in any component refreshes every
            // registered device.
            if (message == GenericActionMessage.TOGGLECOMPONENTSELECTION || message == GenericActionMessage.TOGGLECOMPONENTCHECKABLE)
            {
                this.RaisePropertyChanged(IsAllSelectedPropertyName);
            }
        }

        private void SendToggleDeviceSelectionMessage()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(GenericActionMessage.TOGGLEDEVICESELECTION);
        }

        public object Clone()
        {
            // Shallow copy: the clone shares the same Components and Utilities collections. It
            // starts unselected, does not copy IsWifiSupported, and registers its own message
            // receivers.
            return new DeviceModel
            {
                Name = this.Name,
                Address = this.Address,
                HardwareId = this.HardwareId,
                DeviceId = this.DeviceId,
                Series = this.Series,
                Type = this.Type,
                Image = this.Image,
                IsWifiAutoSetupCapable = this.IsWifiAutoSetupCapable,
                Utilities = this.Utilities,
                Components = this.Components
            };
        }

        public bool Equals(DeviceModel other)
        {
            if (other == null)
            {
                return false;
            }

            // Series.Equals resolves to the DeviceSeries overload, so series are compared by name.
            // A null other.Address makes the devices unequal.
            return this.Name.Equals(other.Name)
                && this.Series.Equals(other.Series)
                && other.Address != null
                && this.Address.Equals(other.Address);
        }

        public override int GetHashCode()
        {
            // Combines the Name and Address hashes using a 397 multiplier. Leaving Series out
            // stays consistent with Equals, because equal devices always share Name and Address.
            return ((this.Name != null ? this.Name.GetHashCode() : 0) * 397) ^ (this.Address != null ? this.Address.GetHashCode() : 0);
        }
    }
}
