/*
 * Declares uninstalling one item, which returns its UninstallationStatus, and a method that starts
 * a restart.
 */
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IUninstallationService
    {
        Task<UninstallationStatus> Uninstall(UninstallationItem item);
        void InitiateRestart();
    }
}
