/*
 * Runs the SNMPv1 and SNMPv3 discovery services against the snmpd agent from the class fixture,
 * collecting every device a scan yields into a list. Each test replaces Globals.SNMPSettingsVM
 * before scanning, since the services read their settings from it. This shared state is one reason
 * the class sits in the non-parallel collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// Network discovery against an agent on loopback: 127.0.0.255 makes the services probe
    /// 127.0.0.1-254 only.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class SnmpDiscoveryTests : IClassFixture<SnmpAgent>
    {
        private static readonly IPAddress Loopback = IPAddress.Parse("127.0.0.255");

        [Fact]
        public async Task V1FindsThePrinterWithTheRightCommunityOnly()
        {
            // The community "public" is the one the agent accepts; the second scan with "private"
            // is expected to find nothing.
            Globals.SNMPSettingsVM = new SNMPSettingsViewModel { ReadCommunity = "public" };
            var found = await Discover(new SNMPV1DiscoveryService());

            Globals.SNMPSettingsVM = new SNMPSettingsViewModel { ReadCommunity = "private" };
            var refused = await Discover(new SNMPV1DiscoveryService());

            var printer = Assert.Single(found);
            Assert.Equal(SnmpAgent.Address, printer.IPAddress);
            Assert.Equal(SnmpAgent.ModelName, printer.ModelName);
            Assert.True(printer.IsWifiSupported);
            Assert.Empty(refused);
        }

        [Theory]
        [InlineData("auth224", "sha224", "authpass224", false, "", true)]
        [InlineData("priv256", "sha256", "authpass256", true, "privpass256", true)]
        [InlineData("auth224", "sha224", "wrongpass", false, "", false)]
        public async Task V3FindsThePrinterForItsUsersOnly(string user, string hash, string password, bool privacy, string privacyPassword, bool isFound)
        {
            Globals.SNMPSettingsVM = new SNMPSettingsViewModel
            {
                Version = "v3",
                Username = user,
                IsAuthenticationEnabled = true,
                SelectedHash = hash,
                AuthenticationPassword = password,
                IsPrivacyEnabled = privacy,
                SelectedEncryption = "aes",
                PrivacyPassword = privacyPassword,
                Timeout = 1500
            };

            var found = await Discover(new SNMPV3DiscoveryService());

            if (isFound)
            {
                var printer = Assert.Single(found);
                Assert.Equal(SnmpAgent.Address, printer.IPAddress);
                Assert.Equal(SnmpAgent.ModelName, printer.ModelName);
            }
            else
            {
                Assert.Empty(found);
            }
        }

        private static async Task<List<NetworkDeviceInfo>> Discover(ISNMPDiscoveryService service)
        {
            var found = new List<NetworkDeviceInfo>();
            await service.DiscoverAllAsync(Loopback, CancellationToken.None).ForEachAsync(device => found.Add(device));
            return found;
        }
    }
}
