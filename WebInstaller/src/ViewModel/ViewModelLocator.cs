/*
 * Sets up the MVVM Light SimpleIoc container for the whole application and exposes the view models
 * as properties for bindings. The static constructor runs once, before the type is first used. It
 * points ServiceLocator at SimpleIoc.Default and registers services and view models; each property
 * then resolves its view model from that container. In design mode, classes from the Design
 * namespace replace discovery, installation and packaging, and fewer services are registered. At
 * run time the API implementation is chosen from the UsePredefined setting.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using WebInstaller.Properties;
using WebInstaller.Services;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view model in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Registers the services and view models.
        /// </summary>
        static ViewModelLocator()
        {
            // ServiceLocator.Current, which every property below uses, resolves through this
            // provider, so the provider must be set before any property is read. Setting it first
            // in the static constructor ensures that.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // Services
            if (GalaSoft.MvvmLight.ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view services and models
                SimpleIoc.Default.Register<IApiService, DAMApiService>();
                // Design mode registers the Design namespace classes for discovery, installation
                // and packaging. It registers no messaging, printer or SNMP services and no
                // SystemUtility.
                SimpleIoc.Default.Register<IDiscoveryService, Design.DesignDiscoveryService>();
                SimpleIoc.Default.Register<IComponentService, ComponentService>();
                SimpleIoc.Default.Register<IUtilityService, UtilityService>();
                SimpleIoc.Default.Register<IInstallationService, Design.DesignInstallationService>();
                SimpleIoc.Default.Register<IPackagingService, Design.DesignPackagingService>();
                SimpleIoc.Default.Register<IUninstallationService, UninstallationService>();
                SimpleIoc.Default.Register<IPortManagerService, PortManagerService>();
                SimpleIoc.Default.Register<IPluginService, PluginService>();
            }
            else
            {
                // UsePredefined is read only here, once per process, so a change to this user
                // setting takes effect only after a restart. True selects LocalApiService and
                // false selects DAMApiService.
                if (Settings.Default.UsePredefined)
                    SimpleIoc.Default.Register<IApiService, LocalApiService>();
                else
                    SimpleIoc.Default.Register<IApiService, DAMApiService>();
                SimpleIoc.Default.Register<IMessagingService, MessagingService>();
                // These three are registered by concrete class, so they resolve only when
                // requested by that class, not through an interface.
                SimpleIoc.Default.Register<SystemUtility>();
                SimpleIoc.Default.Register<SNMPV1DiscoveryService>();
                SimpleIoc.Default.Register<SNMPV3DiscoveryService>();
                SimpleIoc.Default.Register<IDiscoveryService, DiscoveryService>();
                SimpleIoc.Default.Register<IComponentService, ComponentService>();
                SimpleIoc.Default.Register<IUtilityService, UtilityService>();
                SimpleIoc.Default.Register<IPrinterService, PrinterService>();
                SimpleIoc.Default.Register<IInstallationService, InstallationService>();
                SimpleIoc.Default.Register<IPackagingService, PackagingService>();
                SimpleIoc.Default.Register<IUninstallationService, UninstallationService>();
                SimpleIoc.Default.Register<IPortManagerService, PortManagerService>();
                SimpleIoc.Default.Register<IPluginService, PluginService>();
            }

            // View Models
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<MenuViewModel>();
            SimpleIoc.Default.Register<DeviceSelectionViewModel>();
            SimpleIoc.Default.Register<ComponentSelectionViewModel>();
            SimpleIoc.Default.Register<UtilitySelectionViewModel>();
            SimpleIoc.Default.Register<InstallationProgressViewModel>();
            SimpleIoc.Default.Register<DeviceConfigurationViewModel>();
            SimpleIoc.Default.Register<PackagingProgressViewModel>();
            SimpleIoc.Default.Register<UtilityPreperationProgressViewModel>();
            SimpleIoc.Default.Register<ComponentUninstallationViewModel>();
            SimpleIoc.Default.Register<UninstallationProgressViewModel>();
            SimpleIoc.Default.Register<DataCollectionDialogViewModel>();
            SimpleIoc.Default.Register<ConnectDeviceViewModel>();
        }

        /// <summary>
        /// Each property queries the container on every read. SimpleIoc creates the instance on the
        /// first request, injects registered services through its constructor, and returns that
        /// same instance afterwards, so all bindings to one property share one view model.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public MenuViewModel MenuViewModel
        {
            get { return ServiceLocator.Current.GetInstance<MenuViewModel>(); }
        }

        public DeviceSelectionViewModel DeviceSelectionViewModel
        {
            get { return ServiceLocator.Current.GetInstance<DeviceSelectionViewModel>(); }
        }

        public ComponentSelectionViewModel ComponentSelectionViewModel
        {
            get { return ServiceLocator.Current.GetInstance<ComponentSelectionViewModel>(); }
        }

        public UtilitySelectionViewModel UtilitySelectionViewModel
        {
            get { return ServiceLocator.Current.GetInstance<UtilitySelectionViewModel>(); }
        }

        public InstallationProgressViewModel InstallationProgressViewModel
        {
            get { return ServiceLocator.Current.GetInstance<InstallationProgressViewModel>(); }
        }

        public DeviceConfigurationViewModel DeviceConfigurationViewModel
        {
            get { return ServiceLocator.Current.GetInstance<DeviceConfigurationViewModel>(); }
        }

        public PackagingProgressViewModel PackagingProgressViewModel
        {
            get { return ServiceLocator.Current.GetInstance<PackagingProgressViewModel>(); }
        }

        public UtilityPreperationProgressViewModel UtilityPreperationProgressViewModel
        {
            get { return ServiceLocator.Current.GetInstance<UtilityPreperationProgressViewModel>(); }
        }

        public ComponentUninstallationViewModel ComponentUninstallationViewModel
        {
            get { return ServiceLocator.Current.GetInstance<ComponentUninstallationViewModel>(); }
        }

        public UninstallationProgressViewModel UninstallationProgressViewModel
        {
            get { return ServiceLocator.Current.GetInstance<UninstallationProgressViewModel>(); }
        }

        public DataCollectionDialogViewModel DataCollectionDialogViewModel
        {
            get { return ServiceLocator.Current.GetInstance<DataCollectionDialogViewModel>(); }
        }

        public ConnectDeviceViewModel ConnectDeviceViewModel
        {
            get { return ServiceLocator.Current.GetInstance<ConnectDeviceViewModel>(); }
        }

        public static void Cleanup()
        {
        }
    }
}
