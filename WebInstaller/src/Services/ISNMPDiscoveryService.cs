/*
 * Declares SNMP discovery starting from an IP address, which yields network devices as a
 * cancellable async sequence.
 */
using System.Collections.Async;
using System.Net;
using System.Threading;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface ISNMPDiscoveryService
    {
        IAsyncEnumerable<NetworkDeviceInfo> DiscoverAllAsync(IPAddress address, CancellationToken ct);
    }
}
