/*
 * Drives the component selection page the way its checkboxes do, by toggling IsSelected on
 * components added to two devices. The constructor turns package mode off and installs both
 * devices as the page's list before each test, so every test starts from the same page settings.
 * Assertions then read the flags on the components and the page's SelectedComponents.
 */
using System.Collections.ObjectModel;
using System.Linq;
using WebInstaller.Model;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// The selection rules of the component page, driven as the page drives them: by setting
    /// Component.IsSelected, which sends SelectComponentMessage.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class SelectionTests
    {
        private readonly ComponentSelectionViewModel page = new ViewModelLocator().ComponentSelectionViewModel;
        private readonly DeviceModel first = Device("P-3145 MFP", "192.0.2.30");
        private readonly DeviceModel second = Device("M-5521", "192.0.2.31");

        public SelectionTests()
        {
            page.IsPackageModeEnabled = false;
            page.DeviceModels = new ObservableCollection<DeviceModel> { first, second };
        }

        [Fact]
        public void OneVersionPerDeviceUnlessPackaging()
        {
            // These are two versions of one component on the same device. Selecting the newer one
            // deselects and disables the older one, and deselecting the newer one enables the
            // older one again.
            var older = Add(first, "KX Driver", "8.1");
            var newer = Add(first, "KX Driver", "8.2");

            older.IsSelected = true;
            newer.IsSelected = true;
            Assert.False(older.IsSelected);
            Assert.False(older.IsEnabled);
            newer.IsSelected = false;
            Assert.True(older.IsEnabled);

            // With package mode on, both versions stay selected, and SelectedComponents lists them
            // in the order they were added.
            page.IsPackageModeEnabled = true;
            older.IsSelected = true;
            newer.IsSelected = true;
            Assert.True(older.IsSelected);
            Assert.Equal(new[] { older, newer }, page.SelectedComponents);
        }

        [Fact]
        public void UtilityIsChosenOnOneDeviceOnly()
        {
            var here = Add(first, "Client Tool", "1.0", ComponentType.UTIL);
            var there = Add(second, "Client Tool", "1.0", ComponentType.UTIL);

            // Selecting the utility on one device leaves the utility of the same name on the other
            // device disabled and unselected.
            here.IsSelected = true;

            Assert.False(there.IsEnabled);
            Assert.False(there.IsSelected);
        }

        [Fact]
        public void PrerequisitesFollowTheComponentThatNeedsThem()
        {
            var monitor = Add(first, "Status Monitor", "5.0");
            var portMonitor = Add(first, "Network Print Monitor", "1.0");
            var installedPrerequisite = Add(first, "Font Pack", "1.0");
            installedPrerequisite.Status = InstallationStatus.INSTALLED;
            // Prerequisites are matched by component name. Selecting the monitor pulls in the
            // uninstalled one and locks it, but leaves the installed Font Pack unselected.
            monitor.PrerequisiteComponents = new[] { "Network Print Monitor", "Font Pack" };

            monitor.IsSelected = true;
            Assert.True(portMonitor.IsSelected && portMonitor.IsPrerequisite && !portMonitor.IsEnabled);
            Assert.False(portMonitor.IsCheckable);
            Assert.False(installedPrerequisite.IsSelected);

            // When the only component that needed it is deselected, the prerequisite is released
            // completely: unselected, no longer a prerequisite, and enabled again.
            monitor.IsSelected = false;
            Assert.False(portMonitor.IsSelected || portMonitor.IsPrerequisite);
            Assert.True(portMonitor.IsEnabled);

            // A prerequisite two selected components share stays while one of them is selected.
            var viewer = Add(first, "Net Viewer", "6.2");
            viewer.PrerequisiteComponents = new[] { "Network Print Monitor" };
            monitor.IsSelected = true;
            viewer.IsSelected = true;
            // The viewer still needs the port monitor here, so it must stay selected and locked.
            monitor.IsSelected = false;
            Assert.True(portMonitor.IsSelected && portMonitor.IsPrerequisite && !portMonitor.IsEnabled);
        }

        [Fact]
        public void InstalledComponentsAreLeftOutUnlessPackaging()
        {
            var installed = Add(first, "KX Driver", "8.1");
            var fresh = Add(first, "Status Monitor", "5.0");
            installed.Status = InstallationStatus.INSTALLED;
            // The installed component is marked selected without the toggle path.
            // SelectedComponents still leaves it out until package mode is turned on.
            installed.SetIsSelectedWithoutToggle(true);
            fresh.IsSelected = true;

            Assert.Equal(new[] { fresh }, page.SelectedComponents);
            page.IsPackageModeEnabled = true;
            Assert.Equal(new[] { installed, fresh }, page.SelectedComponents);
        }

        /// <summary>
        /// Both devices share one series name, so they differ only by name and address.
        /// </summary>
        private static DeviceModel Device(string name, string address)
        {
            return new DeviceModel(name, address) { Series = new DeviceSeries { Name = "P3000_Series" } };
        }

        /// <summary>
        /// Each component is bound to its device and appended to that device's Components; the type
        /// defaults to APP.
        /// </summary>
        private static Component Add(DeviceModel device, string name, string version, ComponentType type = ComponentType.APP)
        {
            var component = new Component { Name = name, Version = version, Type = type, DeviceModel = device };
            device.Components.Add(component);
            return component;
        }
    }
}
