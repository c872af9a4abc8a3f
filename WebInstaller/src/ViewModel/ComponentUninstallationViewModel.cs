/*
 * Loads the installed components from the installation service, groups them into device models,
 * and lets the user filter, select and send them for uninstallation. ExecuteRetrieveUninstallItems
 * fills DeviceModels. FilteredDeviceModels builds a filtered copy of DeviceModels, driven by the
 * FilterKey setter and ExecuteFilterCommand through the IsFiltering flag. IsAllSelected,
 * HasSelectedComponents and SelectedComponents are worked out from DeviceModels on every read, so
 * they only refresh when a change is raised for them by name. Navigation commands cancel any
 * running retrieval before sending page and uninstall messages, and component selection changes
 * arrive as GenericActionMessage.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;


using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using WebInstaller.Messages;
using Serilog;
using WebInstaller.Services;
using WebInstaller.Model;

namespace WebInstaller.ViewModel
{
	public class ComponentUninstallationViewModel : ViewModelBase
	{
		private IInstallationService _installationService;

		#region State
		public ObservableCollection<Component> Components { get; set; } = new ObservableCollection<Component>();
		/// <summary>
		/// Grouped retrieval result: one entry per device model, each holding the installed
		/// components that belong to it.
		/// </summary>
		public ObservableCollection<DeviceModel> DeviceModels { get; set; } = new ObservableCollection<DeviceModel>();

		public const string IsRetrievingPropertyName = "IsRetrieving";
		private bool _isRetrieving = false;

		/// <summary>
		/// Sets and gets the IsRetrieving property.
		/// Changes to that property's value raise the PropertyChanged event. 
		/// </summary>
		public bool IsRetrieving
		{
			get => _isRetrieving;

			set
			{
				Set(IsRetrievingPropertyName, ref _isRetrieving, value);
			}
		}


		public const string IsFilteringPropertyName = "IsFiltering";
		private bool _isFiltering = false;

		/// <summary>
		/// Sets and gets the IsFiltering property.
		/// Changes to that property's value raise the PropertyChanged event. 
		/// </summary>
		public bool IsFiltering
		{
			get => _isFiltering;

			set
			{
				Set(IsFilteringPropertyName, ref _isFiltering, value);
			}
		}


		public const string FilterKeyPropertyName = "FilterKey";
		private string _filterKey = "";
		/// <summary>
		/// Last key a filtered view was built for. The FilteredDeviceModels getter writes it, and
		/// the FilterKey setter compares it ignoring case.
		/// </summary>
		private string _prevString = "";

		/// <summary>
		/// Sets and gets the FilterKey property.
		/// Changes to that property's value raise the PropertyChanged event. 
		/// </summary>
		public string FilterKey
		{
			get => _filterKey;

			set
			{
				Set(FilterKeyPropertyName, ref _filterKey, value);

				// A changed key shorter than three characters drops filtering. For example, typing
				// "a" and then "ab" keeps showing the full list, and "abc" switches to the
				// filtered view.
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
					// Reset first so that the toggle in ExecuteFilterCommand always turns
					// filtering on and refreshes the view, even when it was already on.
					IsFiltering = false;
					ExecuteFilterCommand();
				}

				// An empty key always ends filtering and refreshes the view.
				if (string.IsNullOrEmpty(_filterKey))
				{
					IsFiltering = false;
					RaisePropertyChanged(FilteredDeviceModelsPropertyName);
				}
			}
		}


		public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";
		private ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();

		/// <summary>
		/// Sets and gets the FilteredDeviceModelss property.
		/// Changes to that property's value raise the PropertyChanged event. 
		/// </summary>
		public ObservableCollection<DeviceModel> FilteredDeviceModels
		{
			get
			{
				if (IsFiltering)
				{
					// Each model is cloned, and any trimmed Components list is assigned on the
					// object Clone returns rather than on the entry in DeviceModels. Each read
					// while filtering builds a new collection.
					var res = DeviceModels.Select(item => (DeviceModel)item.Clone()).ToList().Where(m =>
					{
						// A device model whose name matches the key is kept with all its
						// components. Otherwise it is kept only if some component name matches,
						// and only those components are kept.
						if (m.Name.ToLower().Contains(FilterKey.ToLower()))
						{
							return true;
						}

						m.Components = new ObservableCollection<Component>(m.Components.Where(c =>
						{
							return c.Name.ToLower().Contains(FilterKey.ToLower());
						}));

						return m.Components.Count > 0;
					}).ToList();
					_prevString = _filterKey;
					return new ObservableCollection<DeviceModel>(res);
				}
				else
				{
					// Without filtering, the live DeviceModels collection itself is returned.
					return DeviceModels;
				}
			}

			set
			{
				Set(FilteredDeviceModelsPropertyName, ref _filteredDeviceModels, value);
			}
		}
		#endregion

		#region Private Props
		private CancellationTokenSource _retrievalCancellationTokenSource = new CancellationTokenSource();
		#endregion

		public ComponentUninstallationViewModel(IInstallationService installationService)
		{
			_installationService = installationService;

			RegisterReceivers();
		}

		#region Props
		public const string IsAllSelectedPropertyName = "IsAllSelected";

		public bool IsAllSelected
		{
			// True only when DeviceModels is non-empty, every model has at least one component and
			// every component is selected. A model with no components makes it false.
			get => DeviceModels.All(d => d.Components.All(c => c.IsSelected) && d.Components.Count() > 0) && DeviceModels.Count() > 0;

			set
			{
				// The assigned value is ignored. Assigning only raises PropertyChanged so bindings
				// re-read the computed getter.
				RaisePropertyChanged(IsAllSelectedPropertyName);
			}
		}

		#endregion

		#region Command Properties
		#region RetrieveUninstallItems
		private RelayCommand<ObservableCollection<Component>> _retrieveUninstallItems;

		/// <summary>
		/// Gets the RetrieveUninstallItems command.
		/// </summary>
		public RelayCommand<ObservableCollection<Component>> RetrieveUninstallItems
		{
			get
			{
				return _retrieveUninstallItems
					?? (_retrieveUninstallItems = new RelayCommand<ObservableCollection<Component>>(ExecuteRetrieveUninstallItems));
			}
		}

		/// <summary>
		/// Method to invoke when the RetrieveUninstallItems command is executed.
		/// </summary>
		public async void ExecuteRetrieveUninstallItems(ObservableCollection<Component> uninstallItems)
		{
			// This run's own source, so a run left running after a cancel never reads a newer
			// run's source.
			var retrievalCancellationTokenSource = new CancellationTokenSource();
			try
			{
				// Clearing the key ends any filtering, so the view shows the full list while it is
				// rebuilt.
				FilterKey = "";
				// Stored so that CancelRetrieveCommand cancels this run.
				_retrievalCancellationTokenSource = retrievalCancellationTokenSource;
				IsRetrieving = true;
				DeviceModels.Clear();
				RaisePropertyChanged(IsAllSelectedPropertyName);
				RaisePropertyChanged(HasSelectedComponentsPropertyName);
				var installedComponents = await _installationService.GetInstalledList(retrievalCancellationTokenSource.Token, false);

				// Returning here still runs the finally block, but the closing IsRetrieving check
				// below is skipped, so the flag is cleared here instead.
				if (retrievalCancellationTokenSource.Token.IsCancellationRequested)
				{
					// Only the latest run clears the flag.
					if (_retrievalCancellationTokenSource == retrievalCancellationTokenSource) IsRetrieving = false;
					return;
				}

				foreach (var component in installedComponents)
				{
					// Components without a device model are grouped under a new model named after
					// the component. Components that share a name share one such model.
					if (component.DeviceModel == null)
					{
						if (!DeviceModels.Select(c => c.Name).Contains(component.Name))
						{
							DeviceModels.Add(new DeviceModel(component.Name, null, null, "", component.IsSelected));
						}

						foreach (var deviceModel in DeviceModels.ToList())
						{
							if (deviceModel.Name == component.Name)
							{
								deviceModel.Components.Add(component);
								RaisePropertyChanged(HasSelectedComponentsPropertyName);
							}
						}
						continue;
					}
					// Components with a device model are grouped by DisplayName. For example, two
					// components whose models both show "X" give one entry, the first component's
					// DeviceModel, and both components go into its Components.
					if (!DeviceModels.Select(c => c.DisplayName).Contains(component.DeviceModel.DisplayName))
					{
						DeviceModels.Add(component.DeviceModel);
					}

					foreach (var deviceModel in DeviceModels.ToList())
					{
						if (deviceModel.DisplayName == component.DeviceModel.DisplayName)
						{
							deviceModel.Components.Add(component);
							RaisePropertyChanged(HasSelectedComponentsPropertyName);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				// Failures are logged and not rethrown. DeviceModels keeps the groups added before
				// the failure.
				Log.Error(ex, "Error while searching for components");
			}
			finally
			{
				// Runs after success, cancellation and failure alike.
				_installationService.ScanHardwareChanges();
			}
			if (_retrievalCancellationTokenSource == retrievalCancellationTokenSource) IsRetrieving = false;
		}
		#endregion

		#region CancelRetrieveCommand
		private RelayCommand _cancelRetrieveCommand;

		/// <summary>
		/// Gets the CancelRetrieveCommand.
		/// </summary>
		public RelayCommand CancelRetrieveCommand
		{
			get
			{
				return _cancelRetrieveCommand
					?? (_cancelRetrieveCommand = new RelayCommand(ExecuteCancelRetrieveCommand));
			}
		}

		/// <summary>
		/// Method to invoke when the CancelRetrieveCommand command is executed.
		/// </summary>
		private void ExecuteCancelRetrieveCommand()
		{
			// Cancels only the source of the latest run. The source stays cancelled, and the next
			// retrieval creates a fresh one.
			_retrievalCancellationTokenSource.Cancel();
		}
		#endregion

		#region SelectAllCommand
		private RelayCommand _selectAllCommand;

		/// <summary>
		/// Gets the SelectAllCommand.
		/// </summary>
		public RelayCommand SelectAllCommand
		{
			get
			{
				return _selectAllCommand
					?? (_selectAllCommand = new RelayCommand(ExecuteSelectAllCommand));
			}
		}

		/// <summary>
		/// Method to invoke when the SelectAllCommand command is executed.
		/// </summary>
		public void ExecuteSelectAllCommand()
		{
			var isSelecting = !IsAllSelected;

			foreach (var deviceModel in DeviceModels)
			{
				foreach (var component in deviceModel.Components)
				{
					component.IsSelected = isSelecting;
				}
			}
			RaisePropertyChanged(IsAllSelectedPropertyName);
		}
		#endregion

		#region PrevPageCommand
		private RelayCommand _prevPageCommand;

		/// <summary>
		/// Gets the PrevPageCommand.
		/// </summary>
		public RelayCommand PrevPageCommand
		{
			get
			{
				return _prevPageCommand
					?? (_prevPageCommand = new RelayCommand(
					() =>
					{
						// Stops any running retrieval before leaving the page.
						CancelRetrieveCommand.Execute(null);
						Messenger.Default.Send(new ChangePageMessage(Page.MENU));
					}));
			}
		}
		#endregion

		#region NextPageCommand
		private RelayCommand _nextPageCommand;

		/// <summary>
		/// Gets the NextPageCommand.
		/// </summary>
		public RelayCommand NextPageCommand
		{
			get
			{
				return _nextPageCommand
					?? (_nextPageCommand = new RelayCommand(
					() =>
					{
						CancelRetrieveCommand.Execute(null);
						Messenger.Default.Send(new ChangePageMessage(Page.UNINSTALLATIONPROGRESS));
						// SelectedComponents is a deferred LINQ query over DeviceModels, so it
						// reflects selection at the moment the receiver enumerates it.
						Messenger.Default.Send(new UninstallMessage(SelectedComponents));
					}));
			}
		}
		#endregion

		#region FilterCommand
		private RelayCommand _filterCommand;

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
			// Toggles the filter. When this turns it off with a non-empty key, the key is cleared
			// too. When the FilterKey setter calls it, IsFiltering was just set to false, so it
			// always turns on and the clear is skipped.
			IsFiltering = !IsFiltering;
			if (!IsFiltering && !string.IsNullOrEmpty(FilterKey))
			{
				// Clearing re-enters the FilterKey setter, which again ends filtering and raises
				// the view change.
				FilterKey = "";
			}
			RaisePropertyChanged(FilteredDeviceModelsPropertyName);
		}
		#endregion
		#endregion

		#region Props
		public IEnumerable<Component> SelectedComponents => DeviceModels.SelectMany(c => c.Components).Where(c => c.IsSelected);
		public const string HasSelectedComponentsPropertyName = "HasSelectedComponents";
		/// <summary>
		/// Computed on each read with no setter, so callers raise HasSelectedComponentsPropertyName
		/// whenever components or their selection change.
		/// </summary>
		public bool HasSelectedComponents => DeviceModels.SelectMany(c => c.Components).Any(c => c.IsSelected);
		#endregion

		#region Private Methods
		#region Messenger
		private void RegisterReceivers()
		{
			// Registered on the shared Messenger with this instance as recipient.
			Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
		}

		private void HandleGenericMessage(GenericActionMessage message)
		{
			switch (message)
			{
				case GenericActionMessage.TOGGLECOMPONENTSELECTION:
					// Selection changed on some component, so both computed selection properties
					// are re-raised for the bindings.
					RaisePropertyChanged(HasSelectedComponentsPropertyName);
					RaisePropertyChanged(IsAllSelectedPropertyName);
					break;

				case GenericActionMessage.RETRIEVEUNINSTALLITEMS:
					// The command's parameter is not read by ExecuteRetrieveUninstallItems, so
					// null is passed.
					RetrieveUninstallItems.Execute(null);
					break;
			}
		}

		private void UnregisterReceivers()
		{
			Messenger.Default.Unregister<GenericActionMessage>(this);
		}
		#endregion
		#endregion
	}
}
