/*
 * Runs the installer's catalogue and utility services against the CatalogueServer fixture, which
 * xUnit starts once for this class and shares across its tests. Tests in the CurrentDirectory
 * collection do not run in parallel with each other. xUnit creates a new instance for each test,
 * so the constructor resolves IApiService again and points the DAMUrl setting back at the fixture,
 * undoing any address an earlier test set. Files a test adds to the served folder stay there until
 * the fixture is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Properties;
using WebInstaller.Services;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// The online catalogue and the maintenance download, against the sample catalogue served on
    /// loopback, through the services the locator registers.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class CatalogueTests : IClassFixture<CatalogueServer>
    {
        private readonly CatalogueServer server;
        private readonly IApiService api;

        public CatalogueTests(CatalogueServer server)
        {
            this.server = server;
            // The locator registers the services in SimpleIoc.Default, so it is created before the
            // lookup below.
            new ViewModelLocator();
            api = SimpleIoc.Default.GetInstance<IApiService>();
            Settings.Default["DAMUrl"] = server.Url;
            Globals.IsUsingInternet = true;
        }

        [Fact]
        public async Task CatalogueListsModelsComponentsAndUtilities()
        {
            // Assert.Equal on sequences checks order as well as content, so the lists must come
            // back in the order the sample catalogue gives them.
            var devices = (await api.GetSupportedDevices()).ToList();
            var components = (await api.GetDeviceComponents("P3000_Series", "P-3145 MFP")).ToList();
            var utilities = (await api.GetDeviceUtilities("P3000_Series", "P-3145 MFP")).ToList();

            Assert.Equal(new[] { "P-3045", "P-3145 MFP" }, devices.Select(d => d.Name));
            Assert.All(devices, d => Assert.Equal("P3000_Series", d.Series.Name));
            Assert.Equal(DeviceType.FOURINONE, devices[1].Type);
            Assert.Equal(new[] { "KX DRIVER", "Jalrovik TWAIN Driver", "JALROVIK Client Tool", "Status Monitor 5", "Wi-Fi Setup Tool" }, components.Select(c => c.Name));
            Assert.Equal("USB001", components[0].ConnectionMap["USB"]);
            // The package URL is the DAMUrl setting plus the path under the served folder, so it
            // follows the fixture's port.
            Assert.Equal(server.Url + "/content/dam/gdam_api/web_installer/components/P3000_Series/KX_Driver.zip", components[0].PackageUrl);
            Assert.True(components[3].HasDataCollection);
            Assert.Equal(new[] { "Maintenance Menu", "Wifi Setup Tool" }, utilities.Select(u => u.Name));
        }

        [Fact]
        public async Task CatalogueDownIsToldAndListsNothing()
        {
            var messages = new List<string>();
            // The list is both recipient and token; unregistering it in finally stops later tests
            // from adding to it.
            Messenger.Default.Register<PopupMessage>(messages, m => messages.Add(m.Message));
            // Nothing is expected to listen on loopback port 9, so each call fails to connect; the
            // constructor of the next test restores the setting.
            Settings.Default["DAMUrl"] = "http://127.0.0.1:9";
            try
            {
                Assert.Empty(await api.GetSupportedDevices());
                Assert.Empty(await api.GetDeviceComponents("P3000_Series", "P-3145 MFP"));
                Assert.Empty(await api.GetDeviceUtilities("P3000_Series", "P-3145 MFP"));
            }
            finally
            {
                Messenger.Default.Unregister<PopupMessage>(messages);
            }

            // Exactly three, one for each of the three calls; popups with other text are not
            // counted.
            Assert.Equal(3, messages.Count(m => m == LocalizationResources.Resource.CANNOT_CONNECT_INTERNET));
        }

        [Fact]
        public async Task CancelledProxyPromptEndsTheRequest()
        {
            // A server that asks for proxy credentials on every request; the prompt is cancelled.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 finds a free port, which is then released for HttpListener to take.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var proxy = new HttpListener();
            proxy.Prefixes.Add("http://127.0.0.1:" + port + "/");
            proxy.Start();
            // Refuse answers each request with 407 and then waits for the next, so any retry is
            // refused too.
            proxy.BeginGetContext(Refuse, proxy);
            Settings.Default["DAMUrl"] = "http://127.0.0.1:" + port;
            try
            {
                var devices = api.GetSupportedDevices();

                // WhenAny returns whichever task finishes first, so Same fails if the request is
                // still pending after 15 seconds.
                Assert.Same(devices, await Task.WhenAny(devices, Task.Delay(15000)));
                Assert.Empty(await devices);
            }
            finally
            {
                proxy.Close();
            }
        }

        [Fact]
        public async Task DeviceImageIsSavedBeforeAnyPackageIsDownloaded()
        {
            string packages = Path.Combine(Path.GetTempPath(), "Jalrovik", "InstallerPackages");
            // Removing the package folder makes SaveDeviceImage run with no earlier download in
            // place.
            if (Directory.Exists(packages))
            {
                Directory.Delete(packages, true);
            }
            var device = (await api.GetSupportedDevices()).First();
            // The image goes under images/<series>/<model>.png in the served catalogue, the file
            // the test expects device.Image to name.
            Directory.CreateDirectory(Path.Combine(server.Catalogue, "images", device.Series.Name));
            File.WriteAllText(Path.Combine(server.Catalogue, "images", device.Series.Name, device.Name + ".png"), "image");

            Assert.Equal("image", File.ReadAllText(await api.SaveDeviceImage(device.Image)));
        }

        [Fact]
        public async Task MaintenanceUtilityIsDownloadedAndExtracted()
        {
            var device = (await api.GetSupportedDevices()).First();
            var utilities = (await api.GetDeviceUtilities(device.Series.Name, device.Name)).ToList();
            foreach (var utility in utilities)
            {
                utility.DeviceModel = device;
            }
            // The maintenance menu's package is on the server; the Wi-Fi tool's is not.
            string content = Path.Combine(Path.GetTempPath(), "WebInstallerPackage-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(content, "MaintenanceMenu"));
            File.WriteAllText(Path.Combine(content, "MaintenanceMenu", "MaintenanceMenu.exe"), "tool");
            Directory.CreateDirectory(Path.Combine(server.Catalogue, "utilities", "P3000_Series"));
            // The archive is a zip but takes the .exe name under utilities/P3000_Series that the
            // Maintenance Menu package is read from.
            ZipFile.CreateFromDirectory(content, Path.Combine(server.Catalogue, "utilities", "P3000_Series", "Maintenance_Menu.exe"));
            Directory.Delete(content, true);

            // Debian's 7-Zip stands in for the one the Windows build ships under Utils.
            var service = SimpleIoc.Default.GetInstance<IUtilityService>();
            ((UtilityService)service).ExtractorLocation = "/usr/bin/7z";
            var ready = new UtilityPreparationItem(utilities.Single(u => u.Name == "Maintenance Menu"));
            var failed = new UtilityPreparationItem(utilities.Single(u => u.Name == "Wifi Setup Tool"));

            await service.Prepare(ready);
            // Wifi Setup Tool has no package on the server, so its item is expected to end FAILED
            // instead of throwing.
            await service.Prepare(failed);

            Assert.Equal(UtilityPreparationStatus.READY, ready.Status);
            Assert.True(File.Exists(ready.Utility.ExecutablePath), ready.Utility.ExecutablePath);
            Assert.Equal("tool", File.ReadAllText(ready.Utility.ExecutablePath));
            Assert.Equal(UtilityPreparationStatus.FAILED, failed.Status);

            // A package the extractor cannot open is a failure, not a utility without its files.
            File.WriteAllText(Path.Combine(server.Catalogue, "utilities", "P3000_Series", "Maintenance_Menu.exe"), "not an archive");
            var corrupt = new UtilityPreparationItem(utilities.Single(u => u.Name == "Maintenance Menu"));
            Assert.Equal(UtilityPreparationStatus.FAILED, await service.Prepare(corrupt));
        }

        /// <summary>
        /// Answers one request with 407 Proxy Authentication Required and re-arms the listener for
        /// the next. Closing the listener in the test's finally makes the pending EndGetContext
        /// throw; both exception types are caught so the callback ends quietly on its thread.
        /// </summary>
        private static void Refuse(IAsyncResult result)
        {
            var proxy = (HttpListener)result.AsyncState;
            try
            {
                var context = proxy.EndGetContext(result);
                context.Response.StatusCode = 407;
                context.Response.Close();
                proxy.BeginGetContext(Refuse, proxy);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (HttpListenerException)
            {
            }
        }
    }
}
