/*
 * Declares installation operations: status checks, prerequisite lookup, install and upgrade that
 * return an InstallationStatus, driver enumeration, installed-list queries, a hardware rescan and
 * cleanup.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IInstallationService
    {
        Task<InstallationStatus> CheckStatus(Component component);
        Task<IList<Prerequisite>> GetPrerequisites(DeviceModel device, string pnfLocation);
        Task<InstallationStatus> Install(InstallationItem item);
        Task<InstallationStatus> Upgrade(InstallationItem item);
        Task<IEnumerable<string>> EnumDrivers(string name);
        Task<IEnumerable<Component>> GetInstalledList(CancellationToken ct, bool excludeApps = false);
        Task<IEnumerable<string>> GetInstalledListFor(string name, CancellationToken ct);
        /// <summary>
        /// Unlike GetInstalledList, this method is synchronous and takes no cancellation token.
        /// </summary>
        IEnumerable<Component> GetInstalledApps();
        InstallationStatus GetFontsStatus();
        void ScanHardwareChanges();
        void ClearDownloadList();
        Task Clean();
    }
}
