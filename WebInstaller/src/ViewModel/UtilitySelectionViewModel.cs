/*
 * Backs a page that lists device models with their utilities, lets the user search and select
 * them, and moves to other pages. A RetrieveUtilitiesMessage or a STARTRETRIEVEUTILITIES message
 * from the default Messenger starts a run. The run empties DeviceModels, refills it with the given
 * models, and streams each model's utilities from IUtilityService onto the UI thread one at a
 * time. FilterKey and FilterCommand switch IsFiltering, which decides whether FilteredDeviceModels
 * returns DeviceModels itself or a narrowed set of clones. The page commands cancel the current
 * run through the shared token source before sending their page messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Async;
using System.Threading;
using WebInstaller.Messages;
using WebInstaller.Model;
using System.Globalization;
using WebInstaller.Services;
using WebInstaller.Properties;

namespace WebInstaller.ViewModel
{
    public class UtilitySelectionViewModel : ViewModelBase
    {
        #region Private member variables
        // SERVICES:
        private IUtilityService _utilityService;

        // PROPERTIES:
        private string _filterKey = String.Empty;
        /// <summary>
        /// Key the last filtered list was built with, set by the FilteredDeviceModels getter;
        /// FilterKey compares against it case-insensitively to tell whether a short key really
        /// changed.
        /// </summary>
        private string _prevString = String.Empty;
        private ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();

        // COMMANDS:
        private RelayCommand<ObservableCollection<DeviceModel>> _retrieveUtilities;
        private RelayCommand _cancelRetrieveCommand;
        private RelayCommand _nextPageCommand;
        private RelayCommand _packagePageCommand;
        private RelayCommand _prevPageCommand;
        private RelayCommand _filterCommand;
        #endregion

        /// <summary>
        /// Registers for messages at once, so the instance can be asked to retrieve utilities as
        /// soon as it exists.
        /// </summary>
        public UtilitySelectionViewModel(IUtilityService utilityService)
        {
            _utilityService = utilityService;
            RegisterReceivers();
        }

        #region Public properties
        public const string IsRetrievingPropertyName = "IsRetrieving";
        private bool _isRetrieving = false;
        /// <summary>
        /// Set raises a change only when the value differs; this is true from the start of a run
        /// until the latest run ends or sees its cancellation.
        /// </summary>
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
        public const string IsFilteringPropertyName = "IsFiltering";
        private bool _isFiltering = false;
        /// <summary>
        /// While true, FilteredDeviceModels builds a new filtered list on every read; code that
        /// changes it then raises FilteredDeviceModelsPropertyName so the view reads again.
        /// </summary>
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
        public string FilterKey
        {
            get
            {
                return _filterKey;
            }

            set
            {
                Set(FilterKeyPropertyName, ref _filterKey, value);

                // The value must not be null, since ToLower is called on it. Keys under three
                // characters turn filtering off, raising a change only if a filtered list was
                // shown; keys of three or more always filter again. With _prevString "abc", typing
                // "ab" turns filtering off and shows the full list, while "abcd" filters anew.
                if (_prevString.ToLower() != _filterKey.ToLower() && _filterKey.Length < 3)
                {
                    if (IsFiltering)
                    {
                        IsFiltering = false;
                        this.RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                    }

                    else
                    {
                        IsFiltering = false;
                    }
                }

                else if (_filterKey.Length >=3)
                {
                    // Forced off first because ExecuteFilterCommand toggles; starting from false
                    // it always ends on true, so it never clears the key here.
                    IsFiltering = false;
                    ExecuteFilterCommand();
                }

                // Covers an empty key equal to _prevString, which the first branch skips, so
                // clearing the box always restores the full list.
                if (String.IsNullOrEmpty(_filterKey))
                {
                    IsFiltering = false;
                    this.RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                }
            }
        }

        public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";
        public ObservableCollection<DeviceModel> FilteredDeviceModels
        {
            get
            {
                if (IsFiltering)
                {
                    // Each model is cloned before filtering, since a model not matched by name
                    // gets its Utilities property replaced by the matching subset. A model whose
                    // name contains the key stays whole; otherwise it stays only if some utility's
                    // name or version contains the key, compared case-insensitively. With key
                    // "wifi", a model "Board" holding "WiFi Driver" and "Audio" keeps only "WiFi
                    // Driver".
                    List<DeviceModel> filteredResults = DeviceModels.Select(item => (DeviceModel)item.Clone()).ToList().Where(m =>
                    {
                        if (m.Name.ToLower().Contains(FilterKey.ToLower()))
                        {
                            return true;
                        }

                        m.Utilities = new ObservableCollection<Utility>(m.Utilities.Where(c => c.Name.ToLower().Contains(FilterKey.ToLower()) || c.Version.ToLower().Contains(FilterKey.ToLower())));
                        return m.Utilities.Count > 0;

                    }).ToList();

                    // Records the key this result used, for the comparison in the FilterKey
                    // setter.
                    _prevString = _filterKey;

                    return new ObservableCollection<DeviceModel>(filteredResults);
                }

                else
                {
                    // Unfiltered, the live collection is returned, so utilities added later by a
                    // retrieval appear; a filtered list is a snapshot that misses them.
                    return DeviceModels;
                }
                
            }

            set
            {
                Set(FilteredDeviceModelsPropertyName, ref _filteredDeviceModels, value);
            }
        }
        #endregion

        #region Retrieve Utilities Command
        // To cancel the utility retrieval
        private CancellationTokenSource _retrievalCancellationTokenSource = new CancellationTokenSource();

        // Command for retrieving utilities
        public RelayCommand<ObservableCollection<DeviceModel>> RetrieveUtilities
        {
            get
            {
                // Created once on first read, so the view and the message handlers share one
                // command.
                return _retrieveUtilities ?? (_retrieveUtilities = new RelayCommand<ObservableCollection<DeviceModel>>(ExecuteRetrieveUtilities));
            }
        }

        public ObservableCollection<DeviceModel> DeviceModels { get; set; } = new ObservableCollection<DeviceModel>();

        public string ToIndicDigits(string input)
        {
            // Swaps ASCII digits for Arabic-Indic digits and the period for the Arabic decimal
            // separator, character by character; "10.2" becomes "١٠٫٢" and other characters pass
            // through.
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

        // Executes utilities retrieval
        private async void ExecuteRetrieveUtilities(ObservableCollection<DeviceModel> models)
        {
            // A new token source is made for every run because a cancelled source stays cancelled
            // and would stop every later retrieval at once. The run keeps its own, so a run left
            // running after a cancel never reads a newer run's source.
            var retrievalCancellationTokenSource = _retrievalCancellationTokenSource = new CancellationTokenSource();

            // Because DeviceModels is cleared before models is read, passing DeviceModels itself
            // would leave nothing to retrieve; both message handlers pass a new collection.
            IsRetrieving = true;
            DeviceModels.Clear(); // Make sure the collection is empty
            // HasSelectedUtilities is computed and has no notification of its own, so it is raised
            // by hand; after the clear it reads false.
            this.RaisePropertyChanged(HasSelectedUtilitiesPropertyName);

            // Prepare DeviceModels object
            foreach (DeviceModel d in models.ToList())
            {
                // Resets each model to an empty collection so that a retried model drops the
                // results of an earlier run; these are the callers' own model objects, not copies.
                d.Utilities = new ObservableCollection<Utility>();
                DeviceModels.Add(d);
            }

            // Begin retrieval process; a copy, as a newer run may clear DeviceModels meanwhile.
            foreach (DeviceModel model in DeviceModels.ToList())
            {
                // Get batch of utilities and place them in notification collection
                // This will notify listeners every time an item is added to the collection
                // This method can take a long time to complete, but we'll see our results quicker using this method!
                await _utilityService.GetUtilities
                    (model, retrievalCancellationTokenSource.Token)
                    .ForEachAsync((utility) =>
                    {
                        // Items arriving after a cancel are dropped instead of added; the token
                        // also goes to GetUtilities, and the loop over the remaining models still
                        // runs.
                        if (retrievalCancellationTokenSource.Token.IsCancellationRequested)
                        {
                            // Only the latest run clears the flag.
                            if (_retrievalCancellationTokenSource == retrievalCancellationTokenSource) IsRetrieving = false;
                            return;
                        }

                        // ConfigureAwait(false) lets the code after each await resume off the UI
                        // thread, so the add to the bound collection is marshalled with a blocking
                        // Invoke; each item is added before the next is handled.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Under an Arabic UI culture the version is stored with Arabic-Indic
                            // digits, so the filter matches versions against that converted text.
                            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                            {
                                utility.Version = ToIndicDigits(utility.Version);
                            }

                            model.Utilities.Add(utility);
                            this.RaisePropertyChanged(HasSelectedUtilitiesPropertyName);
                        });
                    }).ConfigureAwait(false);
            }
            // Reached once every model has been processed, whether or not the run was cancelled.
            if (_retrievalCancellationTokenSource == retrievalCancellationTokenSource) IsRetrieving = false;
        }

        // Command to cancel the utilities retrieval
        public RelayCommand CancelRetrieveCommand
        {
            get
            {
                return _cancelRetrieveCommand ?? (_cancelRetrieveCommand = new RelayCommand(ExecuteCancelRetrieveCommand));
            }
        }

        // Begins the cancellation process
        private void ExecuteCancelRetrieveCommand()
        {
            // Cancels only the latest run's source; that run clears IsRetrieving at its next item
            // or when it finishes.
            _retrievalCancellationTokenSource.Cancel();
        }
        #endregion

        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
                {
                    // Each page command stops the running retrieval first, so no more utilities
                    // arrive after the page changes. SelectedUtilities is a deferred query, so the
                    // receiver of PrepareUtilitiesMessage sees the selection as it stands when it
                    // enumerates.
                    CancelRetrieveCommand.Execute(null);
                    Messenger.Default.Send(new ChangePageMessage(Page.UTILITYPREPERATIONPROGRESS));
                    Messenger.Default.Send(new PrepareUtilitiesMessage(SelectedUtilities));
                }));
            }
        }

        public RelayCommand PackagePageCommand
        {
            get
            {
                return _packagePageCommand ?? (_packagePageCommand = new RelayCommand(() =>
                {
                    CancelRetrieveCommand.Execute(null);
                    Messenger.Default.Send(new ChangePageMessage(Page.PACKAGINGPROGRESS));
                }));
            }
        }

        public RelayCommand PrevPageCommand
        {
            get
            {
                return _prevPageCommand ?? (_prevPageCommand = new RelayCommand(() =>
                {
                    CancelRetrieveCommand.Execute(null);
                    Messenger.Default.Send(new ChangePageMessage(Page.DEVICESELECTION));
                }));
            }
        }

        public RelayCommand FilterCommand
        {
            get
            {
                return _filterCommand ?? (_filterCommand = new RelayCommand(ExecuteFilterCommand));
            }
        }

        private void ExecuteFilterCommand()
        {
            // Toggles, so a second press of the button turns filtering off and empties FilterKey,
            // whose setter raises the change as well.
            IsFiltering = !IsFiltering;
            if (!IsFiltering && !String.IsNullOrEmpty(FilterKey))
            {
                FilterKey = String.Empty;
            }
            this.RaisePropertyChanged(FilteredDeviceModelsPropertyName);
        }

        // Gets a collection representing all selected utilities in the collection of DeviceModels from the view model
        public IEnumerable<Utility> SelectedUtilities
        {
            get
            {
                // Deferred, so it is recomputed on each enumeration from the current utilities in
                // DeviceModels.
                return DeviceModels.SelectMany(c => c.Utilities).Where(c => c.IsSelected);
            }
        }

        public const string HasSelectedUtilitiesPropertyName = "HasSelectedUtilities";
        public bool HasSelectedUtilities
        {
            get
            {
                // Computed on each read; the class raises its change after clearing, after each
                // added utility and on a TOGGLEUTILITYSELECTION message.
                return DeviceModels.SelectMany(c => c.Utilities).Any(c => c.IsSelected);
            }
        }

        #region Messenger methods
        private void RegisterReceivers()
        {
            // Messenger.Default is shared across the application, so any sender of these message
            // types reaches this instance.
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<RetrieveUtilitiesMessage>(this, HandleRetrieveUtilitiesMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            switch (message)
            {
                case GenericActionMessage.STARTRETRIEVEUTILITIES:
                    // Retrieves again for the models already listed, copied as in
                    // HandleRetrieveUtilitiesMessage.
                    RetrieveUtilities.Execute(new ObservableCollection<DeviceModel>(DeviceModels));
                    break;
                // The selection itself changes elsewhere; this only tells the view to read
                // HasSelectedUtilities again.
                case GenericActionMessage.TOGGLEUTILITYSELECTION:
                    this.RaisePropertyChanged(HasSelectedUtilitiesPropertyName);
                    break;
            }
        }

        private void HandleRetrieveUtilitiesMessage(RetrieveUtilitiesMessage message)
        {
            // Passes a new collection holding the same model objects, whose Utilities the run
            // resets.
            RetrieveUtilities.Execute(new ObservableCollection<DeviceModel>(message.Models));
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<RetrieveUtilitiesMessage>(this);
        }
        #endregion
    }
}
