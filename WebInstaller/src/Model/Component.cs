/*
 * Models one installable item, either a device driver linked to a DeviceModel or a standalone
 * application, and exposes its selection, checkability and status for data binding. Most state is
 * plain properties filled from JSON. Computed flags are derived from Status, Prerequisites,
 * DeviceModel and a package-mode flag. Each instance registers with the default MVVM Light
 * messenger when constructed: it listens for package-mode changes and checkable refreshes, and it
 * broadcasts selection messages whenever IsSelected is assigned. RetrieveType classifies the item
 * from its driver name, and CompareVersion orders two items by their version strings.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WebInstaller.Messages;

namespace WebInstaller.Model
{

    public class Component : ViewModelBase
    {

        public const string IsWifiAutoSetupCapablePropertyName = "IsWifiAutoSetupCapable";

        public const string IsSelectedPropertyName = "IsSelected";
        /// <summary>
        /// Backing field for IsSelected. Setting it through the property sends selection messages;
        /// setting it through SetIsSelectedWithoutToggle skips them.
        /// </summary>
        private bool _isSelected = false;

        public const string IsPrerequisitePropertyName = "IsPrerequisite";
        private bool _isPrerequisite = false;

        public const string IsArmSupportedPropertyName = "IsArmSupported";
        private bool _isArmSupported = false;

        public const string IsDuplexEnabledPropertyName = "IsDuplexEnabled";
        private bool _isDuplexEnabled = false;

        public const string IsForTestPrintPropertyName = "IsForTestPrint";
        private bool _isForTestPrint = false;

        public const string IsForClientToolOpenPropertyName = "IsForClientToolOpen";
        private bool _isForClientToolOpen = false;

        public const string IsInstalledPropertyName = "IsInstalled";

        public const string IsEnabledPropertyName = "IsEnabled";
        /// <summary>
        /// Starts true, so a component stays enabled until something clears it; outside package
        /// mode IsCheckable requires it.
        /// </summary>
        private bool _isEnabled = true;

        public const string IsCheckablePropertyName = "IsCheckable";
        public const string IsUpgradeablePropertyName = "IsUpgradeable";

        public const string IsStatusTextShownPropertyName = "IsStatusTextShown";
        public const string StatusTextPropertyName = "StatusText";

        public Component() 
        {
            // Registration happens in the constructor, so every instance receives package-mode and
            // checkable messages. This includes instances built through this parameterless
            // constructor during JSON deserialization.
            this.RegisterReceivers();
        }
        
        public string Id { get; set; }
        public string Name { get; set; }
        public string FullModelName { get; set; }
        public string FullDriverName { get; set; }
        public string Version { get; set; }
        public bool IsRecommended { get; set; }
        public string PackageUrl { get; set; }
        public ComponentType Type { get; set; }
        public string EntryPoint { get; set; }
        public string UninstallString { get; set; }
        public string RemoveCmd { get; set; }

        /// <summary>
        /// Excluded from JSON, so the device link must be assigned in code. While it is null,
        /// NameWithLocation falls back to Name and RetrieveType returns APP.
        /// </summary>
        [JsonIgnore]
        public DeviceModel DeviceModel { get; set; }

        public string PnfLocation { get; set; }
        public string PnfUrl { get; set; }
        public string Description { get; set; }
        public DeviceSeries Series { get; set; }
        public InstallationStatus Status { get; set; }
        public bool HasDataCollection { get; set; }
        public bool IsDuplexSupported { get; set; }
        public string ConnectionType { get; set; }
        public bool IsJapanese { get; set; }
        public string RegKeyName { get; set; }

        /// <summary>
        /// These lists start empty rather than null, so ArePrerequisitesMet and PrerequisitesText
        /// still work when the source omits them; an empty Prerequisites list counts as met.
        /// </summary>
        public IList<Prerequisite> Prerequisites { get; set; } = new List<Prerequisite>();
        public IList<string> PrerequisiteComponents { get; set; } = new List<string>();
        public IDictionary<string, string> ConnectionMap { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Written only by SetPackageModeMessage. While it is true, IsCheckable returns true for
        /// non-prerequisites and IsStatusTextShown returns false.
        /// </summary>
        private bool _isPackageMode;

        public string NameWithLocation
        {
            get
            {
                // There are three formats. With no device it is Name alone. With a non-empty
                // FullModelName it is FullModelName plus the address in parentheses. Otherwise it
                // is the device's unescaped name, then Name, then the address, e.g. CleanName
                // "Model A" and Name "KX" give "Model A KX (address)".
                if (this.DeviceModel == null)
                {
                    return this.Name;
                }

                if (!string.IsNullOrEmpty(this.FullModelName))
                {
                    return this.FullModelName + " (" + this.DeviceModel.DisplayAddress + ")";
                }

                return this.DeviceModel.CleanName + " " + this.Name + " (" + this.DeviceModel.DisplayAddress + ")";
            }
        }

        public bool IsWifiAutoSetupCapable
        {
            get
            {
                // Qualifies only when the device is flagged capable and is not a network device,
                // and Name contains GX or KX as a case-sensitive substring. IsNetwork is true for
                // IP literals and for an empty address.
                return
                    this.DeviceModel != null
                    && this.DeviceModel.IsWifiAutoSetupCapable
                    && !this.DeviceModel.IsNetwork
                    && (this.Name.Contains("GX") || this.Name.Contains("KX"));
            }
        }

        public bool IsRequired
        {
            get
            {
                // Constant false, so the IsRequired branches in IsSelected and StatusText are
                // never taken.
                return false;
            }
        }
        public bool IsVersionHidden
        {
            get
            {
                // Exact, case-sensitive comparison: only a Name of exactly FONTS hides the
                // version.
                return this.Name.Equals("FONTS");
            }
        }

        [JsonIgnore]
        public bool IsSelected
        {
            get
            {
                // Because IsRequired is false, this returns the backing field. The other branch
                // would report true for required components that are not installed.
                return (this.IsRequired && !this.IsInstalled) ? this.IsRequired : this._isSelected;
            }
            set
            {
                // Both selection messages go out on every assignment, even when Set finds the
                // value unchanged. Each DeviceModel then re-evaluates IsAllSelected, and
                // SelectComponentMessage subscribers receive this component.
                this.Set(Component.IsSelectedPropertyName, ref this._isSelected, value);
                this.SendToggleComponentSelectionMessage();
            }
        }

        public void SetIsSelectedWithoutToggle(bool value)
        {
            // Updates the field and raises PropertyChanged like the setter does, but skips both
            // selection messages, so devices and other listeners are not told about the change.
            this.Set(Component.IsSelectedPropertyName, ref this._isSelected, value, false);
        }

        public bool IsPrerequisite
        {
            get
            {
                return this._isPrerequisite;
            }
            set
            {
                this.Set(Component.IsPrerequisitePropertyName, ref this._isPrerequisite, value);
            }
        }

        public bool IsArmSupported
        {
            get
            {
                return this._isArmSupported;
            }
            set
            {
                this.Set(Component.IsArmSupportedPropertyName, ref this._isArmSupported, value);
            }
        }

        public bool IsDuplexEnabled
        {
            get
            {
                return this._isDuplexEnabled;
            }
            set
            {
                this.Set(Component.IsDuplexEnabledPropertyName, ref this._isDuplexEnabled, value);
            }
        }

        public bool IsForTestPrint
        {
            get
            {
                return this._isForTestPrint;
            }
            set
            {
                this.Set(Component.IsForTestPrintPropertyName, ref this._isForTestPrint, value);
            }
        }

        public bool IsPrintTestPageSupported
        {
            get
            {
                // Offered for printer-type components only, excluding any whose Name contains FAX.
                // Type comes either from JSON or from RetrieveType.
                return this.Type == ComponentType.PRINTER && !this.Name.Contains("FAX");
            }
        }

        public bool IsForClientToolOpen
        {
            get
            {
                return this._isForClientToolOpen;
            }
            set
            {
                this.Set(Component.IsForClientToolOpenPropertyName, ref this._isForClientToolOpen, value);
            }
        }

        public bool IsInstalled
        {
            get
            {
                // A higher installed version counts as installed, so such components are not
                // checkable outside package mode and they show status text.
                return this.Status == InstallationStatus.INSTALLED || this.Status == InstallationStatus.HIGHERVERSIONINSTALLED;
            }
        }

        [JsonIgnore]
        public bool IsEnabled
        {
            get
            {
                return this._isEnabled;
            }
            set
            {
                this.Set(Component.IsEnabledPropertyName, ref this._isEnabled, value);
            }
        }

        public bool IsCheckable
        {
            get
            {
                if (this._isPrerequisite)
                {
                    // Prerequisite components are not checkable.
                    return false;
                }

                if (this._isPackageMode)
                {
                    // Component can be checkable regardless of installation status or prerequisite checks.
                    return true;
                }

                // Outside package mode a component is checkable only when all three hold: it is
                // not installed, every prerequisite reports 1, and it is enabled. UPGRADEABLE
                // counts as not installed.
                return !IsInstalled
                    && ArePrerequisitesMet
                    && this.IsEnabled;
            }
        }

        public bool IsUpgradeable
        {
            get
            {
                return this.Status == InstallationStatus.UPGRADEABLE;
            }
        }

        public bool IsStatusTextShown
        {
            get
            {
                if (this._isPackageMode)
                {
                    // Status text is hidden in package mode. Otherwise it shows for installed,
                    // higher-version and upgradeable components.
                    return false;
                }

                return IsInstalled || IsUpgradeable;
            }
        }

        public string StatusText
        {
            get
            {
                // The checks run in a fixed order: higher version, installed, unmet prerequisites,
                // required, then the Status enum member's description.
                if (this.Status == InstallationStatus.HIGHERVERSIONINSTALLED)
                {
                    return LocalizationResources.Resource.HIGHER_VERSION_INSTALLED;
                }
                else if (IsInstalled)
                {
                    return LocalizationResources.Resource.INSTALLED;
                }
                else if (!this.ArePrerequisitesMet)
                {
                    return LocalizationResources.Resource.PREREQUISITES_NOT_MET;
                }
                else if (this.IsRequired)
                {
                    return LocalizationResources.Resource.REQUIRED;
                }

                // Reflects on the enum field for a DescriptionAttribute.
                // LocalizedDescriptionAttribute derives from it, so that subtype is found too and
                // its text is read from resources; a member with no description yields an empty
                // string.
                Type type = this.Status.GetType();
                System.Reflection.FieldInfo field = type.GetField(this.Status.ToString());
                var attrs = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                if (attrs.Length == 0)
                {
                    return string.Empty;
                }

                return attrs.First().Description;
            }
        }

        public bool ArePrerequisitesMet
        {
            get
            {
                // True only when every prerequisite's Result is exactly 1, the value
                // Prerequisite.IsInstalled returns for a satisfied .NET Framework check. An empty
                // list is trivially met.
                return this.Prerequisites.All(p => p.Result == 1);
            }
        }

        public string PrerequisitesText
        {
            get
            {
                // Names follow the localized label and are joined by commas, e.g. prerequisites A
                // and B give "<label> A, B". An empty list leaves the label followed by a single
                // space.
                var text = string.Join(", ", Prerequisites.Select(p => p.Name));

                return LocalizationResources.Resource.PREREQUISITES + " " + text;
            }
        }

        /// <summary>
        /// Stores the classified type in Type and returns it. Once a device is set, FullDriverName
        /// must not be null, because Regex.IsMatch throws on null input.
        /// </summary>
        public ComponentType RetrieveType()
        {
            if (this.DeviceModel == null)
            {
                this.Type = ComponentType.APP;
                return this.Type;
            }

            // Printer drivers end with one of the listed markers. The marker may be followed by a
            // space and a copy number in parentheses, e.g. "... KX" or "... KX (2)".
            bool isPrinter = Regex.IsMatch(this.FullDriverName, "(FAX|NW-FAX|\\(KPDL\\)|KX \\(XPS\\)|GX \\(XPS\\)|KX|GX|\\(KX\\))(\\s\\(\\d+\\))?$");
            // Parentheses in the device name are escaped so that they match themselves instead of
            // forming regex groups when the name becomes a pattern below.
            string cleanName = this.DeviceModel.CleanName.Replace("(", "\\(").Replace(")", "\\)");
            // A driver name that ends with the device's own name, optionally followed by a copy
            // number, counts as a printer plugin.
            bool isPrinterPlugin = Regex.IsMatch(this.FullDriverName, cleanName + "(\\s\\(\\d+\\))?$");
            bool isXpsDriver = this.DeviceModel.CleanName.Contains("XPS Class Driver");
            // WIA scanner names accept an optional " #n" suffix instead of the parenthesized copy
            // number.
            bool isScanner = Regex.IsMatch(this.FullDriverName, "(WIA Driver|WIA Driver \\(USB\\)|WIA Driver \\(Network\\))(\\s#\\d+)?$");

            // && binds tighter than ||, so this reads isPrinter || (isPrinterPlugin && !isScanner)
            // || isXpsDriver. A device-name suffix therefore counts as a printer only when the
            // name is not also a WIA scanner driver.
            if (isPrinter || isPrinterPlugin && !isScanner || isXpsDriver)
            {
                this.Type = ComponentType.PRINTER;
                return this.Type;
            }

            // TWAIN drivers, with or without a GX marker, are scanners. A name matching no pattern
            // falls through to APP.
            bool isLegacyScanner = Regex.IsMatch(this.FullDriverName, "(TWAIN Driver( GX)?)(\\s\\(\\d+\\))?$");
            if (isLegacyScanner || isScanner)
            {
                this.Type = ComponentType.SCANNER;
                return this.Type;
            }

            this.Type = ComponentType.APP;
            return this.Type;
        }

        /// <summary>
        /// Returns a positive value when the argument's version is newer than this one, zero when
        /// they are equal, and negative when it is older. This instance is the installed side and
        /// the argument is the candidate.
        /// </summary>
        public int CompareVersion(Component componentToBeChecked)
        {
            //try removing "trailing zeroes"
            string installed = Regex.Replace(this.Version, @"\.0$", string.Empty);
            string toBeChecked = Regex.Replace(componentToBeChecked.Version, @"\.0$", string.Empty);

            // One trailing .0 is dropped, then a lone major number gets .0 back, because
            // System.Version needs at least major.minor. For example, "2.0" becomes "2" then
            // "2.0", and "2.1.0" becomes "2.1", so comparing candidate 2.1 with installed 2.0
            // gives a positive result. Likewise "3.0.0" and "3" both end as "3.0" and compare
            // equal. A string that Version cannot parse makes its constructor throw.
            if (!installed.Contains("."))
            {
                installed = installed + ".0";
            }

            if (!toBeChecked.Contains("."))
            {
                toBeChecked = toBeChecked + ".0";
            }

            Version currentlyInstalledVersion = new Version(installed);
            Version componentToBeCheckedVersion = new Version(toBeChecked);

            return componentToBeCheckedVersion.CompareTo(currentlyInstalledVersion);
        }

        private void RegisterReceivers()
        {
            // Only these two message types are handled. Components send selection messages but do
            // not receive them.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GenericActionMessage>(this, this.HandleGenericMessage);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<SetPackageModeMessage>(this, this.HandleSetPackageModeMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            if (message == GenericActionMessage.TOGGLECOMPONENTCHECKABLE)
            {
                // Only re-raises IsCheckable so that bindings re-read the computed value; no state
                // changes here.
                this.RaisePropertyChanged(IsCheckablePropertyName);
            }
        }

        private void HandleSetPackageModeMessage(SetPackageModeMessage message)
        {
            // IsCheckable and IsStatusTextShown both read this flag, so both are re-raised after
            // it changes.
            _isPackageMode = message.PackageMode;

            this.RaisePropertyChanged(IsCheckablePropertyName);
            this.RaisePropertyChanged(IsStatusTextShownPropertyName);

            // Leaving package mode can make selected components uncheckable. Those are deselected
            // through the property so that selection messages go out. Prerequisites are left
            // alone, since IsCheckable is always false for them.
            if (IsSelected && !IsCheckable && !IsPrerequisite)
            {
                IsSelected = false;
            }
        }

        private void SendToggleComponentSelectionMessage()
        {
            // First sends a bare TOGGLECOMPONENTSELECTION, which every DeviceModel uses to refresh
            // IsAllSelected, then a SelectComponentMessage carrying this component.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(GenericActionMessage.TOGGLECOMPONENTSELECTION);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new SelectComponentMessage(this));
        }      
    }
}
