/*
 * Declares a service that streams a device model's components as an async sequence and refreshes
 * the installed list, both of them cancellable.
 */
using System.Collections.Async;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IComponentService
    {
        IAsyncEnumerable<Component> GetComponents(DeviceModel model, CancellationToken ct);
        Task RefreshInstalledList(CancellationToken ct);
    }
}
