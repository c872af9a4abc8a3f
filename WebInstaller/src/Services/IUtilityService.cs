/*
 * Declares a service that streams a device model's utilities as a cancellable async sequence and
 * prepares one utility, returning its UtilityPreparationStatus.
 */
using System.Collections.Generic;
using System.Collections.Async;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IUtilityService
    {
        IAsyncEnumerable<Utility> GetUtilities(DeviceModel model, CancellationToken ct);
        Task<UtilityPreparationStatus> Prepare(UtilityPreparationItem item);
    }
}
