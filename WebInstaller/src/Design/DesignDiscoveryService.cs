/*
 * Supplies fixed sample devices without any hardware: two devices, one addressed by IP and one by
 * a USB port, plus one matching USB entry and one network entry.
 */
using System.Collections.Async;
using System.Collections.Generic;
using System.Threading;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.Design
{
    /// <summary>
    /// Sample devices for the designer: no network and no WMI.
    /// </summary>
    public class DesignDiscoveryService : IDiscoveryService
    {
        public IAsyncEnumerable<DeviceModel> GetDevices(CancellationToken ct)
        {
            // Each enumeration reruns this producer, and each ReturnAsync waits until the consumer
            // has handled the item before the next one is yielded.
            return new AsyncEnumerable<DeviceModel>(async yield =>
            {
                await yield.ReturnAsync(new DeviceModel("Sample Printer 1000", "192.0.2.10"));
                await yield.ReturnAsync(new DeviceModel("Sample Printer 2000", "USB001"));
            });
        }

        public IEnumerable<USBDeviceInfo> GetUSBDevices()
        {
            // Its Location equals the second sample device's address.
            return new List<USBDeviceInfo> { new USBDeviceInfo { DeviceID = "USBPRINT\\SAMPLE_PRINTER_2000", Location = "USB001" } };
        }

        public IAsyncEnumerable<NetworkDeviceInfo> GetNetworkDevices(CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                await yield.ReturnAsync(new NetworkDeviceInfo { ModelName = "Sample Printer 1000", IPAddress = "192.0.2.10" });
            });
        }
    }
}
