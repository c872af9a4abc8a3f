/*
 * Declares device discovery: cancellable async sequences of found device models and network
 * devices, and a synchronous list of USB devices.
 */
using System.Collections.Async;
using System.Collections.Generic;
using System.Threading;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IDiscoveryService
    {
        IAsyncEnumerable<DeviceModel> GetDevices(CancellationToken ct);
        IEnumerable<USBDeviceInfo> GetUSBDevices();
        IAsyncEnumerable<NetworkDeviceInfo> GetNetworkDevices(CancellationToken ct);
    }
}
