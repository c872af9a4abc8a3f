/*
 * Checks what the program needs at start-up: status texts from embedded resources, the .NET
 * prerequisite check and the offline catalogue. The registry test writes a release value under
 * HKLM and deletes the whole setup key in finally. The catalogue test writes Predefined JSON files
 * inside a WorkingFolder and reads them back through LocalApiService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using WebInstaller.Model;
using WebInstaller.Services;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// What the program needs once started: its texts, its prerequisite check and its offline
    /// catalogue.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class StartTests
    {
        [Fact]
        public void StatusTextComesFromTheEmbeddedResources()
        {
            var item = new InstallationItem(new Component { Name = "KX Driver" });

            // A new item reads Pending, and the FINISHED status reads Installed.
            Assert.Equal("Pending", item.StatusText);
            item.Status = InstallationStatus.FINISHED;
            Assert.Equal("Installed", item.StatusText);
        }

        [Fact]
        public void DotNetPrerequisiteIsCheckedAgainstTheInstalledRelease()
        {
            const string ndpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ndpKey))
            {
                key.SetValue("Release", 528040, RegistryValueKind.DWord);
            }
            try
            {
                // The stored release is expected to satisfy 4.7.2 and 4.8 (result 1) but not
                // 4.8.1, which gives 8 even though 1 is passed. A name outside the .NET check
                // returns the value passed in, here 5.
                Assert.Equal(1, Prerequisite.IsInstalled("Microsoft .NET Framework 4.7.2", 8));
                Assert.Equal(1, Prerequisite.IsInstalled("Microsoft .NET Framework 4.8", 8));
                Assert.Equal(8, Prerequisite.IsInstalled("Microsoft .NET Framework 4.8.1", 1));
                Assert.Equal(5, Prerequisite.IsInstalled("Visual C++ Runtime", 5));
            }
            finally
            {
                // Deleting the parent key removes the written value along with it, so no later
                // test sees it.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup");
            }
        }

        [Fact]
        public async Task OfflineCatalogueServesThePackagedModelsAndTheirComponents()
        {
            var series = new DeviceSeries { Name = "P-3000 Series" };
            var other = new DeviceSeries { Name = "M-5000 Series" };
            var models = new[]
            {
                new ApiModelDevice { Name = "P-3145 MFP", ImageUrl = "Images/Devices/P-3145.png", Series = series, Type = DeviceType.FOURINONE },
                new ApiModelDevice { Name = "M-5521", ImageUrl = "Images/Devices/M-5521.png", Series = other }
            };
            var components = new[]
            {
                new Component { Name = "KX Driver", Version = "8.1", Series = series, PackageUrl = "Packages/kx.zip" },
                new Component { Name = "Status Monitor", Version = "5.0", Series = series, PackageUrl = "Packages/sm.zip" },
                new Component { Name = "PCL Driver", Version = "2.0", Series = other, PackageUrl = "Packages/pcl.zip" }
            };

            using (var folder = new WorkingFolder())
            {
                // The service reads Predefined relative to the current directory, which
                // WorkingFolder has made an empty temporary folder.
                Directory.CreateDirectory("Predefined");
                Write(Path.Combine("Predefined", "models.json"), models);
                Write(Path.Combine("Predefined", "components.json"), components);
                var service = new LocalApiService();

                var devices = (await service.GetSupportedDevices()).ToList();
                // The model name is passed URL-escaped, and it must still match the stored name.
                var found = (await service.GetDeviceComponents("", Uri.EscapeDataString("P-3145 MFP"))).ToList();

                // Names come back escaped, with the space as %20, and each series is kept. Image
                // paths are made absolute against the current directory.
                Assert.Equal(new[] { "P-3145%20MFP", "M-5521" }, devices.Select(d => d.Name));
                Assert.Equal("P-3000 Series", devices[0].Series.Name);
                Assert.Equal(Path.GetFullPath("Images/Devices/P-3145.png"), devices[0].Image);
                // Only the components of the requested model's series are returned, and an unknown
                // model gives null rather than an empty list.
                Assert.Equal(new[] { "KX Driver", "Status Monitor" }, found.Select(c => c.Name));
                Assert.Null(await service.GetDeviceComponents("", "Unknown"));
            }
        }

        /// <summary>
        /// Writes a list the way PackagingService writes the Predefined files.
        /// </summary>
        private static void Write<T>(string path, IEnumerable<T> items)
        {
            using (StreamWriter file = File.CreateText(path))
            {
                // With ReferenceLoopHandling.Ignore, Json.NET skips a reference that loops back to
                // an object being written instead of throwing.
                new JsonSerializer { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore }.Serialize(file, items);
            }
        }
    }
}
