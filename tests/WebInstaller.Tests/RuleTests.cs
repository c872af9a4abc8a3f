/*
 * Checks model rules on plain objects without any page. Each test covers one area: the type
 * inferred from a driver name, version order, and how status decides checkability and status text.
 * The rest cover device addresses and equality, the select-all command and the download text.
 * Package mode is switched on over the default messenger in one test and switched back in finally.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// The rules of components and devices that the selection and progress pages rest on.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class RuleTests
    {
        /// <summary>
        /// The name matching the device name, alone or with a suffix such as KX or a copy number,
        /// gives PRINTER. A WIA or TWAIN name gives SCANNER even without the device name, and
        /// anything else gives APP.
        /// </summary>
        [Theory]
        [InlineData("P-3145 MFP KX", "P-3145 MFP", ComponentType.PRINTER)]
        [InlineData("P-3145 MFP KX (2)", "P-3145 MFP", ComponentType.PRINTER)]
        [InlineData("P-3145 MFP", "P-3145 MFP", ComponentType.PRINTER)]
        [InlineData("P-3145 MFP WIA Driver #2", "P-3145 MFP", ComponentType.SCANNER)]
        [InlineData("Jalrovik TWAIN Driver", "P-3145 MFP", ComponentType.SCANNER)]
        [InlineData("Jalrovik Status Monitor 5", "P-3145 MFP", ComponentType.APP)]
        [InlineData("P-3145 MFP KX", null, ComponentType.APP)]
        public void DriverNameSuffixGivesTheType(string driverName, string deviceName, ComponentType expected)
        {
            var component = new Component { FullDriverName = driverName };
            // The null case leaves DeviceModel unset, and then even a printer-like driver name
            // yields APP.
            if (deviceName != null)
            {
                component.DeviceModel = new DeviceModel(deviceName, "USB001");
            }

            Assert.Equal(expected, component.RetrieveType());
        }

        [Fact]
        public void TrailingZeroDoesNotMakeAVersionNewer()
        {
            var installed = new Component { Version = "3.1.0" };

            // A trailing zero is ignored, so 3.1.0 against 3.1 gives 0. The result is positive
            // when the argument is newer (3.2) and negative when it is older (3).
            Assert.Equal(0, installed.CompareVersion(new Component { Version = "3.1" }));
            Assert.True(installed.CompareVersion(new Component { Version = "3.2" }) > 0);
            Assert.True(installed.CompareVersion(new Component { Version = "3" }) < 0);
        }

        [Fact]
        public void StatusDecidesWhatCanBeCheckedAndWhatIsShown()
        {
            var installed = new Component { Status = InstallationStatus.INSTALLED };
            var newer = new Component { Status = InstallationStatus.HIGHERVERSIONINSTALLED };
            var upgradeable = new Component { Status = InstallationStatus.UPGRADEABLE };
            // No status is set here, so only the prerequisite whose Result is 8 makes the
            // component uncheckable and sets the "Prerequisites not met" text.
            var unmet = new Component { Prerequisites = new List<Prerequisite> { new Prerequisite { Name = ".NET", Result = 8 } } };

            Assert.False(installed.IsCheckable);
            Assert.Equal("Installed", installed.StatusText);
            Assert.False(newer.IsCheckable);
            Assert.Equal("Higher version installed", newer.StatusText);
            Assert.True(upgradeable.IsCheckable && upgradeable.IsStatusTextShown);
            Assert.Equal("Upgradeable", upgradeable.StatusText);
            Assert.False(unmet.IsCheckable);
            Assert.Equal("Prerequisites not met", unmet.StatusText);

            // Package mode is global and reached through the messenger, so it is switched back off
            // in finally; otherwise later tests would see installed and unmet components as
            // checkable.
            Messenger.Default.Send(new SetPackageModeMessage(true));
            try
            {
                // In package mode, installed and unmet components both become checkable, and the
                // installed text is no longer shown.
                Assert.True(installed.IsCheckable && unmet.IsCheckable);
                Assert.False(installed.IsStatusTextShown);
            }
            finally
            {
                Messenger.Default.Send(new SetPackageModeMessage(false));
            }
        }

        [Fact]
        public void DeviceAddressAndIdentity()
        {
            var series = new DeviceSeries { Name = "P3000_Series" };
            var device = new DeviceModel("P-3145 MFP", "192.0.2.40") { Series = series };

            // IPv4 and IPv6 literals, and even an empty address, count as network; a port name
            // such as USB001 does not.
            Assert.True(device.IsNetwork);
            Assert.True(new DeviceModel("P-3145 MFP", "fe80::1").IsNetwork);
            Assert.True(new DeviceModel("P-3145 MFP", "").IsNetwork);
            Assert.False(new DeviceModel("P-3145 MFP", "USB001").IsNetwork);
            // Equality goes by value: a separate series object with the same name still matches,
            // but a different address does not.
            Assert.True(device.Equals(new DeviceModel("P-3145 MFP", "192.0.2.40") { Series = new DeviceSeries { Name = "P3000_Series" } }));
            Assert.False(device.Equals(new DeviceModel("P-3145 MFP", "192.0.2.41") { Series = series }));
        }

        [Fact]
        public void SelectAllTogglesComponentsOrElseUtilities()
        {
            var device = new DeviceModel("P-3145 MFP", "192.0.2.42") { Series = new DeviceSeries { Name = "P3000_Series" } };
            var driver = new Component { Name = "KX Driver", Version = "8.1", DeviceModel = device };
            var installed = new Component { Name = "Fonts", Version = "1.0", DeviceModel = device, Status = InstallationStatus.INSTALLED };
            device.Components.Add(driver);
            device.Components.Add(installed);

            // The first call selects each component that is not installed and sets IsAllSelected;
            // the second call clears the selection again.
            device.ExecuteSelectAllCommand();
            Assert.True(driver.IsSelected && device.IsAllSelected);
            Assert.False(installed.IsSelected);
            device.ExecuteSelectAllCommand();
            Assert.False(driver.IsSelected);

            // Once the device has a utility, select-all acts on the utilities instead and leaves
            // the components as they are.
            var tool = new Utility { Name = "Maintenance Menu", DeviceModel = device };
            device.Utilities.Add(tool);
            device.ExecuteSelectAllCommand();
            Assert.True(tool.IsSelected);
            Assert.False(driver.IsSelected);
        }

        [Fact]
        public void DownloadingShowsThePercentage()
        {
            var item = new InstallationItem(new Component { Name = "KX Driver" }) { DownloadPercentage = 42 };

            // The percentage is set before the status; the text is expected to include it once the
            // status is DOWNLOADING.
            item.Status = InstallationStatus.DOWNLOADING;

            Assert.Equal("Downloading package 42%", item.StatusText);
        }
    }
}
