/*
 * Writes uninstall entries under HKLM, then checks how the installation service lists them and how
 * the uninstallation service removes them. The constructor creates a ViewModelLocator before
 * taking the installation service from SimpleIoc, then writes three entries. Dispose deletes
 * whichever of the four test keys exist, including the one a test adds later. The removal tests
 * run in a WorkingFolder and place do-nothing shell scripts where the service calls helper
 * programs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// Installed apps come from the uninstall entries of the registry, which Mono keeps in files
    /// (with key names in lower case).
    /// </summary>
    [Collection("CurrentDirectory")]
    public class UninstallTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string[] entries = { "webinstallertest-netviewer", "webinstallertest-editor", "webinstallertest-other", "webinstallertest-filemanagement" };
        private readonly IInstallationService installation;

        public UninstallTests()
        {
            // The locator instance is discarded; it is created only before resolving services from
            // SimpleIoc.Default.
            new ViewModelLocator();
            installation = SimpleIoc.Default.GetInstance<IInstallationService>();
            Entry(entries[0], "JALROVIK Net Viewer", "JALROVIK Corporation", @"C:\Program Files\Jalrovik\NetViewer\setup.exe -remove");
            Entry(entries[1], "Jalrovik Address Editor", "JALROVIK Corporation", @"C:\Program Files\Jalrovik\Editor\uninst.exe -runfromtemp -l0x0009");
            Entry(entries[2], "Other Viewer", "Other Corporation", @"C:\Program Files\Other\uninst.exe");
        }

        [Fact]
        public void VendorEntriesAreListedWithTheirUninstallCommand()
        {
            // Filtering by RegKeyName ignores entries the machine or other tests left. The entry
            // with a different publisher is expected to be absent, leaving two apps in registry
            // order.
            var apps = installation.GetInstalledApps().Where(c => entries.Contains(c.RegKeyName)).ToList();

            Assert.Equal(new[] { "JALROVIK Net Viewer", "Jalrovik Address Editor" }, apps.Select(a => a.Name));
            // The uninstall string is split at the executable. Its arguments go into RemoveCmd,
            // and the first entry gains silent switches. The second entry gets /x in front and
            // keeps only -runfromtemp.
            Assert.Equal(@"C:\Program Files\Jalrovik\NetViewer\setup.exe", apps[0].UninstallString);
            Assert.Equal("-remove -norestart -u -s", apps[0].RemoveCmd);
            // Version is taken from DisplayVersion.
            Assert.Equal("1.0", apps[0].Version);
            Assert.Equal(@"C:\Program Files\Jalrovik\Editor\uninst.exe", apps[1].UninstallString);
            Assert.Equal("/x -runfromtemp", apps[1].RemoveCmd);
        }

        [Fact]
        public async Task AppWhoseUninstallerIsGoneIsRemovedFromTheRegistry()
        {
            var app = installation.GetInstalledApps().Single(c => c.RegKeyName == entries[0]);
            var item = new UninstallationItem(app);

            // The entry's setup.exe does not exist here; the service is still expected to report
            // UNINSTALLED, delete that key and keep the neighbouring entry.
            using (new WorkingFolder())
            {
                // The icon cache is refreshed through Windows' ie4uinit; a script that does nothing
                // stands in for it where the program looks for it.
                Script(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "ie4uinit.exe"));

                await SimpleIoc.Default.GetInstance<IUninstallationService>().Uninstall(item);
            }

            Assert.Equal(UninstallationStatus.UNINSTALLED, item.Status);
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                Assert.DoesNotContain(entries[0], uninstall.GetSubKeyNames());
                Assert.Contains(entries[1], uninstall.GetSubKeyNames());
            }
        }

        [Fact]
        public async Task AppStillListedAfterKmInstRemoveIsFailed()
        {
            using (var folder = new WorkingFolder())
            {
                // kminst's REMOVE is a script that removes nothing, so the app stays listed.
                Entry(entries[3], "Jalrovik File Management Utility", "JALROVIK Corporation", Path.Combine(folder.Path, "uninst.exe"));
                var item = new UninstallationItem(installation.GetInstalledApps().Single(c => c.RegKeyName == entries[3]));
                // The service is cast to its concrete type to reach UninstallerLocation.
                var service = (UninstallationService)SimpleIoc.Default.GetInstance<IUninstallationService>();
                service.UninstallerLocation = Script(Path.Combine(folder.Path, "kminst"));
                Script(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "ie4uinit.exe"));

                Assert.Equal(UninstallationStatus.FAILED, await service.Uninstall(item));
            }
        }

        public void Dispose()
        {
            using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                // Only existing keys are deleted, because DeleteSubKeyTree throws for a missing
                // subkey, and most tests never create the fourth entry.
                foreach (string entry in entries.Where(e => uninstall.GetSubKeyNames().Contains(e)))
                {
                    uninstall.DeleteSubKeyTree(entry);
                }
            }
        }

        /// <summary>
        /// An executable script that does nothing, at the given path; returns its full path.
        /// </summary>
        private static string Script(string path)
        {
            // Parent folders are created first, and chmod marks the script executable so it can be
            // started as a program.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, "#!/bin/sh\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.GetFullPath(path) + "\"").WaitForExit();
            return Path.GetFullPath(path);
        }

        private static void Entry(string key, string name, string publisher, string uninstallString)
        {
            // CreateSubKey also opens an existing key, so writing the same entry again overwrites
            // its four values.
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UninstallKey + "\\" + key))
            {
                entry.SetValue("DisplayName", name);
                entry.SetValue("Publisher", publisher);
                entry.SetValue("DisplayVersion", "1.0");
                entry.SetValue("UninstallString", uninstallString);
            }
        }
    }
}
