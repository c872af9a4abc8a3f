/*
 * Backs the component-selection page. It loads components for a set of device models from an
 * IComponentService, lets the user filter them by text, and keeps selections consistent across
 * versions, utilities and prerequisites. A RetrieveComponentsMessage or a STARTRETRIEVECOMPONENTS
 * action starts ExecuteRetrieveComponents, which refills DeviceModels and runs
 * CheckIfPreviousComponentIsCheckedOrShouldBeDisabled on each loaded component. Later user clicks
 * arrive as SelectComponentMessage and go through HandleSelectComponentMessage, which applies the
 * same kinds of rules. The page commands cancel any running retrieval before sending page-change
 * messages and, for the install and packaging pages, the SelectedComponents sequence through the
 * default Messenger.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;
using Serilog;
using Newtonsoft.Json;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// </summary>
    public class ComponentSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the installed-list refresh and the per-device component streams; set once in
        /// the constructor.
        /// </summary>
        private IComponentService _componentService;
        /// <summary>
        /// Full, unfiltered list shown whenever filtering is off; ExecuteRetrieveComponents clears
        /// and refills it in place rather than replacing it.
        /// </summary>
        public ObservableCollection<DeviceModel> DeviceModels { get; set; } = new ObservableCollection<DeviceModel>();

        private string _filterKey = "";

        /// <summary>
        /// Key most recently applied by the FilteredDeviceModels getter, compared
        /// case-insensitively in the FilterKey setter to tell a real change of a short key from a
        /// repeat.
        /// </summary>
        private string _prevString = "";

        public bool IsRetrieving
        {
            get
            {
                return _isRetrieving;
            }

            set
            {
                Set(IsRetrievingPropertyName, ref _isRetrieving, value);
            }
        }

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

        /// <summary>
        /// Typing drives filtering: keys of three or more characters turn it on, and shorter or
        /// empty keys turn it off. Trace: "ab" leaves filtering off; "abc" forces IsFiltering
        /// false, then ExecuteFilterCommand toggles it to true and raises FilteredDeviceModels;
        /// deleting back to "" turns filtering off and raises the change again.
        /// </summary>
        public string FilterKey
        {
            get
            {
                return _filterKey;
            }

            set
            {
                Set(FilterKeyPropertyName, ref _filterKey, value); 
                // The key is shorter than three characters and differs from the last applied key,
                // so any active filter is dropped; the change event is needed only if the list was
                // actually filtered.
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
                    // Forced false first because ExecuteFilterCommand toggles; this makes the
                    // toggle land on true, so its key-clearing branch is not entered.
                    IsFiltering = false;
                    ExecuteFilterCommand();
                }
                
                // An empty key restores the full list, which also covers the case where the branch
                // above was skipped because the key matched _prevString.
                if(string.IsNullOrEmpty(_filterKey))
                {
                    IsFiltering = false;
                    RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                }
            }
        }

        private ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();
        public ObservableCollection<DeviceModel> FilteredDeviceModels
        {
            get
            {
                // A new filtered collection is built on each read. A device is kept whole if its
                // name contains the key, ignoring case; otherwise its clone keeps only components
                // whose name or version contains the key, and the device is dropped if none
                // remain. Example: key "usb" keeps a device named "USB Hub" with all its
                // components, and keeps another device only with a component named "usb-driver".
                if(IsFiltering)
                {
                    // Filtering works on clones, and the Components replacement below is assigned
                    // to each clone.
                    List<DeviceModel> deviceModelsList = DeviceModels.Select(item => (DeviceModel)item.Clone()).ToList().Where(m =>
                    {
                        if (m.Name.ToLower().Contains(FilterKey.ToLower()))
                        {
                            return true;
                        }

                        m.Components = new ObservableCollection<Component>(m.Components.Where(c => c.Name.ToLower().Contains(FilterKey.ToLower()) || c.Version.ToLower().Contains(FilterKey.ToLower())));

                        return m.Components.Count > 0;
                    }).ToList();

                    // Remembered so the FilterKey setter can tell whether a later short key
                    // differs from the one last applied.
                    _prevString = _filterKey;

                    return new ObservableCollection<DeviceModel>(deviceModelsList);
                }
                else
                {
                    // With filtering off, the live collection itself is returned, so additions
                    // during retrieval show directly.
                    return DeviceModels;
                }
            }
            set
            {
                Set(FilteredDeviceModelsPropertyName, ref _filteredDeviceModels, value);
            }
        }

        public bool IsPackagingVisible
        {
            get
            {
                // Read from application settings on each get; no change notification is raised for
                // it in this class.
                return !Properties.Settings.Default.UsePredefined;
            }
        }

        public bool IsPackageModeEnabled
        {
            get
            {
                return _isPackageModeEnabled;
            }

            set
            {
                // The package-mode message is sent on every set, even when the value does not
                // change.
                Set(IsPackageModeEnabledPropertyName, ref _isPackageModeEnabled, value);
                SendSetPackageModeMessage();
            }
        }

        /// <summary>
        /// Replaced by each retrieval run; the cancel command cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _retrievalCancellationTokenSource = new CancellationTokenSource();

        private RelayCommand<ObservableCollection<DeviceModel>> _retrieveComponents;
        public RelayCommand<ObservableCollection<DeviceModel>> RetrieveComponents
        {
            get
            {
                return _retrieveComponents
                    ?? (_retrieveComponents = new RelayCommand<ObservableCollection<DeviceModel>>(ExecuteRetrieveComponents));
            }
        }

        /// <summary>
        /// The <see cref="IsRetrieving" /> property's name.
        /// </summary>
        public const string IsRetrievingPropertyName = "IsRetrieving";

        private bool _isRetrieving = false;

        /// <summary>
        /// The <see cref="IsFiltering" /> property's name.
        /// </summary>
        public const string IsFilteringPropertyName = "IsFiltering";

        private bool _isFiltering = false;

        /// <summary>
        /// The <see cref="FilterKey" /> property's name.
        /// </summary>
        public const string FilterKeyPropertyName = "FilterKey";

        /// <summary>
        /// The <see cref="FilteredDeviceModels" /> property's name.
        /// </summary>
        public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";

        /// <summary>
        /// The <see cref="IsPackagingVisible" /> property's name.
        /// </summary>
        public const string IsPackagingVisiblePropertyName = "IsPackagingVisible";

        /// <summary>
        /// The <see cref="IsPackageModeEnabled" /> property's name.
        /// </summary>
        public const string IsPackageModeEnabledPropertyName = "IsPackageModeEnabled";

        private bool _isPackageModeEnabled = false;

        /// <summary>
        /// Swaps each ASCII digit and the period for the matching Arabic-Indic character, one
        /// Replace per character, so "1.2" comes back as three Arabic-Indic characters in the same
        /// order. Used on component versions when the current culture's language is Arabic.
        /// </summary>
        public string ToIndicDigits(string input)
        {
            return input.Replace('0', '٠')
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

        [HandleProcessCorruptedStateExceptions]
        private async void ExecuteRetrieveComponents(ObservableCollection<DeviceModel> models)
        {
            // This run's own source, so a run left running after a cancel never reads a newer
            // run's source.
            var retrievalCancellationTokenSource = new CancellationTokenSource();
            try
            {
                // Clearing the key goes through the setter, so any active filter is switched off
                // before the list is rebuilt.
                FilterKey = "";
                _retrievalCancellationTokenSource = retrievalCancellationTokenSource;

                IsRetrieving = true;
                
                // Emptied in place so bindings to DeviceModels stay attached;
                // HasSelectedComponents is re-raised because the selection is now empty.
                DeviceModels.Clear();
                RaisePropertyChanged(HasSelectedComponentsPropertyName);
               
                // Each incoming device is added with its old components removed, so a repeated run
                // starts from empty component lists.
                foreach (DeviceModel d in models.ToList())
                {
                    DeviceModels.Add(d);
                    d.Components.Clear();
                }
               
                // Installed state is refreshed once, before any device is queried.
                await _componentService.RefreshInstalledList(retrievalCancellationTokenSource.Token);

                // Devices are processed one after another over a ToList copy, so changes to
                // DeviceModels during the awaits do not affect this loop.
                foreach (DeviceModel model in DeviceModels.ToList())
                {
                    // ConfigureAwait(false) lets the code after this await run off the UI thread,
                    // so the per-component checks below are marshalled through the dispatcher, as
                    // are the additions inside the callback.
                    await _componentService.GetComponents(model, retrievalCancellationTokenSource.Token).ForEachAsync(component =>
                    {
                        // Once cancelled, each remaining streamed item is skipped rather than
                        // added; later devices are still visited, and their items are skipped the
                        // same way.
                        if (retrievalCancellationTokenSource.Token.IsCancellationRequested)
                        {
                            // Only the latest run clears the flag.
                            if (_retrievalCancellationTokenSource == retrievalCancellationTokenSource) IsRetrieving = false;
                            return;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Only for Arabic UI cultures is the version text rewritten with
                            // ToIndicDigits before the component is added.
                            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                            {
                                component.Version = ToIndicDigits(component.Version);
                            }
                            model.Components.Add(component);
                        });
                    }).ConfigureAwait(false);

                    // The consistency rules run only after all of a device's components are
                    // present, because they compare each component with its other versions on the
                    // same device.
                    foreach (Component comp in model.Components)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CheckIfPreviousComponentIsCheckedOrShouldBeDisabled(comp);
                            RaisePropertyChanged(HasSelectedComponentsPropertyName);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while searching for components");
            }
            // Reached after success, failure or cancellation. Only the run whose source is still
            // current clears the flag, so an older run ending late cannot clear the flag while a
            // newer run is still going.
            if (_retrievalCancellationTokenSource == retrievalCancellationTokenSource) IsRetrieving = false;
        }

        private RelayCommand _cancelRetrieveCommand;
        public RelayCommand CancelRetrieveCommand
        {
            get
            {
                return _cancelRetrieveCommand
                    ?? (_cancelRetrieveCommand = new RelayCommand(ExecuteCancelRetrieveCommand));
            }
        }

        /// <summary>
        /// Cancels the current run's source. A later run creates its own source, so this affects
        /// only runs already started.
        /// </summary>
        private void ExecuteCancelRetrieveCommand()
        {
            _retrievalCancellationTokenSource.Cancel();
        }

        private RelayCommand _nextPageCommand;
        public RelayCommand NextPageCommand
        {
            get
            {
                // Cancels retrieval first, then switches to the install progress page and sends
                // SelectedComponents. The sequence is a deferred LINQ query, so the receiver sees
                // the selection as it is when it enumerates it.
                return _nextPageCommand 
                    ?? (_nextPageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Page.INSTALLATIONPROGRESS));
                        Messenger.Default.Send(new InstallComponentsMessage(SelectedComponents));
                    }));
            }
        }

        private RelayCommand _packagePageCommand;
        public RelayCommand PackagePageCommand
        {
            get
            {
                // Same flow as NextPageCommand but for packaging; in package mode
                // SelectedComponents also includes installed components.
                return _packagePageCommand
                    ?? (_packagePageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Page.PACKAGINGPROGRESS));
                        Messenger.Default.Send(new PackageComponentsMessage(SelectedComponents));
                    }));
            }
        }

        private RelayCommand _prevPageCommand;
        public RelayCommand PrevPageCommand
        {
            get
            {
                // Cancels retrieval and returns to device selection without sending any component
                // list.
                return _prevPageCommand
                    ?? (_prevPageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Page.DEVICESELECTION));
                    }));
            }
        }

        private RelayCommand _filterCommand;

        public RelayCommand FilterCommand
        {
            get
            {
                return _filterCommand
                    ?? (_filterCommand = new RelayCommand(ExecuteFilterCommand));
            }
        }

        /// <summary>
        /// Toggles filtering. Turning it off with a non-empty key also clears the key, which
        /// re-enters the FilterKey setter; with IsFiltering already false, the setter raises the
        /// filtered-list change itself. The change is raised once more here so the view rereads
        /// FilteredDeviceModels in every case. Turning filtering on does not check the key length,
        /// so a one-letter key filters too.
        /// </summary>
        private void ExecuteFilterCommand()
        {
            IsFiltering = !IsFiltering;

            if(!IsFiltering)
            {
                if(!string.IsNullOrEmpty(FilterKey))
                {
                    FilterKey = "";
                }
            }
            RaisePropertyChanged(FilteredDeviceModelsPropertyName);
        }

        public IEnumerable<Component> SelectedComponents
        {
            get
            {
                // In package mode installed components count as selected too; otherwise only
                // selected components not marked INSTALLED are returned.
                if (IsPackageModeEnabled)
                {
                    return DeviceModels.SelectMany(c => c.Components).Where(c => c.IsSelected);
                }
                else
                {
                    return DeviceModels.SelectMany(c => c.Components).Where(c => c.IsSelected && c.Status != InstallationStatus.INSTALLED);
                }
            }
        }

        /// <summary>
        /// Devices with at least one selected component flagged HasDataCollection; unlike
        /// SelectedComponents, this ignores installation status and package mode.
        /// </summary>
        public IEnumerable<DeviceModel> SelectedDevicesWithDataCollection
        {
            get
            {
                return DeviceModels.Where(d => 
                    d.Components.Any(c => c.IsSelected && c.HasDataCollection));
            }
        }

        /// <summary>
        /// The <see cref="HasSelectedComponents" /> property's name.
        /// </summary>
        public const string HasSelectedComponentsPropertyName = "HasSelectedComponents";

        public bool HasSelectedComponents
        {
            get
            {
                // Enumerates the whole SelectedComponents query on each read; the view learns of
                // changes only through the explicit HasSelectedComponents notifications raised
                // across this class.
                return SelectedComponents.Count() > 0;
            }
        }

        /// <summary>
        /// Initializes a new instance of the ComponentSelectionViewModel class.
        /// </summary>
        public ComponentSelectionViewModel(IComponentService componentService)
        {
            _componentService = componentService;
            // Registration ties this instance to Messenger.Default for the three message types
            // handled below.
            RegisterReceivers();
        }

        #region MessageReceivers

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<RetrieveComponentsMessage>(this, HandleRetrieveComponentsMessage);
            Messenger.Default.Register<SelectComponentMessage>(this, HandleSelectComponentMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            switch (message)
            {
                // Starts a retrieval with null passed as the device collection.
                case GenericActionMessage.STARTRETRIEVECOMPONENTS:
                    RetrieveComponents.Execute(null);
                    break;
                case GenericActionMessage.TOGGLECOMPONENTSELECTION:
                    // Only re-reads whether anything is selected.
                    RaisePropertyChanged(HasSelectedComponentsPropertyName);
                    break;
                default: break;
            }
        }

        private void HandleRetrieveComponentsMessage(RetrieveComponentsMessage message)
        {
            // Set before retrieval, which also broadcasts SetPackageModeMessage with false; the
            // incoming models are copied into a new collection for the run.
            IsPackageModeEnabled = false;
            RetrieveComponents.Execute(new ObservableCollection<DeviceModel>(message.Models));
        }

        /// <summary>
        /// Applies the selection rules after the user toggles a component. Versions of the same
        /// component on one device exclude each other: selecting one disables the others, and
        /// deselecting re-enables them. Outside package mode, disabled versions are also
        /// unselected. Utility and prerequisite rules follow.
        /// </summary>
        private void HandleSelectComponentMessage(SelectComponentMessage message)
        {
            Component component = message.Component;

            foreach (DeviceModel d in DeviceModels)
            {
                if (d.Equals(component.DeviceModel))
                {
                    foreach (Component c in d.Components)
                    {
                        if (c.Name.Equals(component.Name) && !c.Equals(component))
                        {
                            c.IsEnabled = !component.IsSelected;

                            if (!c.IsEnabled && !IsPackageModeEnabled)
                            {
                                c.SetIsSelectedWithoutToggle(false);
                            }
                        }
                    }
                }
            }

            SendToggleComponentCheckableMessage();
            RaisePropertyChanged(HasSelectedComponentsPropertyName);
 
            // A utility is allowed on one device only. While this one is selected, same-named
            // unselected utilities on other devices are disabled and unselected; if another device
            // already has it selected, this component is disabled instead.
            if (component.Type == ComponentType.UTIL)
            {
                foreach (DeviceModel d in DeviceModels)
                {
                    if (!d.Equals(component.DeviceModel))
                    {
                        foreach (Component c in d.Components)
                        {
                            if (c.Name.Equals(component.Name))
                            {
                                if (!c.IsSelected)
                                {
                                    c.IsEnabled = !component.IsSelected;

                                    if (!c.IsEnabled)
                                    {
                                        c.SetIsSelectedWithoutToggle(false);
                                    }
                                }
                                else
                                {
                                    component.IsEnabled = false;
                                }
                            }
                        }
                    }
                }

                SendToggleComponentCheckableMessage();
                RaisePropertyChanged(HasSelectedComponentsPropertyName);
            }

            // Check for prequisite components
            if (component.PrerequisiteComponents.Count() > 0)
            {
                // Selecting a component selects and locks the prerequisites that are not installed
                // but are still enabled. Deselecting releases every prerequisite that is not
                // installed and that no other selected component still needs.
                if (component.IsSelected)
                {
                    // Only prerequisites that are missing and still enabled are taken over, so
                    // disabled ones, such as those locked by another component, are left as they
                    // are.
                    foreach (Component c in component.DeviceModel.Components)
                    {
                        if (component.PrerequisiteComponents.Contains(c.Name) && !c.IsInstalled && c.IsEnabled)
                        {
                            c.IsEnabled = false;
                            c.IsSelected = true;
                            c.IsPrerequisite = true;
                        }
                    }                    
                }
                else
                {
                    foreach (Component c in component.DeviceModel.Components)
                    {
                        // The Any check keeps a prerequisite locked while another selected
                        // component on the same device still lists it; the component just
                        // deselected no longer counts, because its IsSelected is already false in
                        // this branch.
                        if (component.PrerequisiteComponents.Contains(c.Name) && !c.IsInstalled
                            && !component.DeviceModel.Components.Any(o => o.IsSelected && o.PrerequisiteComponents.Contains(c.Name)))
                        {
                            c.IsEnabled = true;
                            c.IsSelected = false;
                            c.IsPrerequisite = false;
                        }
                    }
                }
                SendToggleComponentCheckableMessage();
            }
        }

        /// <summary>
        /// Applies the selection rules to a freshly loaded component and changes selection through
        /// SetIsSelectedWithoutToggle. A component that is neither checkable nor a prerequisite is
        /// only unselected, and nothing else is checked.
        /// </summary>
        private void CheckIfPreviousComponentIsCheckedOrShouldBeDisabled(Component component)
        {
            if (!component.IsCheckable && !component.IsPrerequisite)
            {
                component.SetIsSelectedWithoutToggle(false);
                return;
            }

            // Check the other versions of this component on the same device
            if (component.IsSelected)
            {
                foreach (DeviceModel d in DeviceModels)
                {
                    if (d.Equals(component.DeviceModel))
                    {
                        foreach (Component c in d.Components)
                        {
                            if (c.Name.Equals(component.Name) && !c.Equals(component))
                            {
                                // Only the sign of CompareVersion is used. Outside package mode,
                                // zero or negative keeps this component and disables and unselects
                                // the other version; positive hands the selection to the other
                                // version and disables this one. In package mode nothing changes
                                // here.
                                int versionDiff = component.CompareVersion(c);
                                if (!IsPackageModeEnabled && versionDiff <= 0)
                                {
                                    c.IsEnabled = false;
                                    c.SetIsSelectedWithoutToggle(false);
                                }
                                else if (!IsPackageModeEnabled && versionDiff > 0)
                                {
                                    component.SetIsSelectedWithoutToggle(false);
                                    component.IsEnabled = false;
                                    c.IsEnabled = true;
                                    c.SetIsSelectedWithoutToggle(true);
                                }
                            }
                        }
                    }
                }
            }

            SendToggleComponentCheckableMessage();

            // For a utility, same-named components on other devices are collected first. If any of
            // them is selected, this one is disabled and unselected; otherwise, if it is
            // recommended, it becomes the selected one and the others are disabled.
            if (component.Type == ComponentType.UTIL)
            {
                List<Component> otherDevicesWithUtility = new List<Component>();
                foreach (DeviceModel d in DeviceModels)
                {
                    if (!d.Equals(component.DeviceModel))
                    {
                        foreach (Component c in d.Components)
                        {
                            if (c.Name.Equals(component.Name))
                            {

                                otherDevicesWithUtility.Add(c);
                            }
                        }
                    }
                }

                if (otherDevicesWithUtility.Any(c => c.IsSelected))
                {
                    component.IsEnabled = false;
                    component.SetIsSelectedWithoutToggle(false);

                    SendToggleComponentCheckableMessage();
                }

                else if (component.IsRecommended)
                {
                    // Disable the same utility on the other devices and select this one
                    otherDevicesWithUtility.ForEach(c =>
                    {
                        c.IsEnabled = false;
                    });

                    component.IsEnabled = true;
                    component.SetIsSelectedWithoutToggle(true);

                    SendToggleComponentCheckableMessage();
                }
            }

            // Check for prequisite components
            if (component.PrerequisiteComponents.Count() > 0)
            {
                // Same locking of missing, enabled prerequisites as in
                // HandleSelectComponentMessage, with selection set through
                // SetIsSelectedWithoutToggle; there is no branch that releases prerequisites of an
                // unselected component.
                if (component.IsSelected)
                {
                    foreach (Component c in component.DeviceModel.Components)
                    {
                        if (component.PrerequisiteComponents.Contains(c.Name) && !c.IsInstalled && c.IsEnabled)
                        {
                            c.IsEnabled = false;
                            c.SetIsSelectedWithoutToggle(true);
                            c.IsPrerequisite = true;
                        }
                    }
                }
                SendToggleComponentCheckableMessage();
            }
        }

        /// <summary>
        /// Broadcasts TOGGLECOMPONENTCHECKABLE; called after the rules above change IsEnabled or
        /// selection.
        /// </summary>
        private void SendToggleComponentCheckableMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLECOMPONENTCHECKABLE);
        }

        private void SendSetPackageModeMessage()
        {
            // Carries the current IsPackageModeEnabled value.
            Messenger.Default.Send(new SetPackageModeMessage(IsPackageModeEnabled));
        }

        /// <summary>
        /// Removes the three registrations made by RegisterReceivers.
        /// </summary>
        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<RetrieveComponentsMessage>(this);
            Messenger.Default.Unregister<SelectComponentMessage>(this);
        }

        #endregion MessageReceivers
    }
}
