/*
 * Answers every installation request with a fixed outcome and changes nothing: components and
 * fonts read as not installed, installs and upgrades report finished, and every list is empty.
 * Asynchronous members return tasks that are already complete, so an await on them carries on at
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.Design
{
    /// <summary>
    /// Installation for the designer: every step succeeds at once and nothing on the machine
    /// changes.
    /// </summary>
    public class DesignInstallationService : IInstallationService
    {
        public Task<InstallationStatus> CheckStatus(Component component)
        {
            return Task.FromResult(InstallationStatus.NOTINSTALLED);
        }

        public Task<IList<Prerequisite>> GetPrerequisites(DeviceModel device, string pnfLocation)
        {
            // No prerequisites are produced, so neither device nor pnfLocation is read.
            return Task.FromResult<IList<Prerequisite>>(new List<Prerequisite>());
        }

        public Task<InstallationStatus> Install(InstallationItem item)
        {
            return Task.FromResult(InstallationStatus.FINISHED);
        }

        public Task<InstallationStatus> Upgrade(InstallationItem item)
        {
            return Task.FromResult(InstallationStatus.FINISHED);
        }

        public Task<IEnumerable<string>> EnumDrivers(string name)
        {
            return Task.FromResult(Enumerable.Empty<string>());
        }

        /// <summary>
        /// excludeApps and the token change nothing; the result is empty either way.
        /// </summary>
        public Task<IEnumerable<Component>> GetInstalledList(CancellationToken ct, bool excludeApps = false)
        {
            return Task.FromResult(Enumerable.Empty<Component>());
        }

        public Task<IEnumerable<string>> GetInstalledListFor(string name, CancellationToken ct)
        {
            return Task.FromResult(Enumerable.Empty<string>());
        }

        public IEnumerable<Component> GetInstalledApps()
        {
            return Enumerable.Empty<Component>();
        }

        public InstallationStatus GetFontsStatus()
        {
            return InstallationStatus.NOTINSTALLED;
        }

        /// <summary>
        /// Returns at once without rescanning anything.
        /// </summary>
        public void ScanHardwareChanges()
        {
        }

        /// <summary>
        /// Nothing is downloaded here, so there is no list to clear.
        /// </summary>
        public void ClearDownloadList()
        {
        }

        public Task Clean()
        {
            return Task.CompletedTask;
        }
    }
}
