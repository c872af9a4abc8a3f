/*
 * Finds supported devices attached over USB or reachable on the network and yields each one as a
 * DeviceModel cloned from the supported-device list fetched through the API service. GetDevices
 * loads SupportedDevices first, and the two GetModelFromSupportedList filters read it, so they
 * only work after that load. USB candidates come from WMI Win32_PnPEntity entries whose DeviceID
 * starts with USBPRINT. Network candidates come from SNMP discovery sent to every IPv4 subnet
 * broadcast address and IPv6 ff02::1 multicast address of active non-loopback interfaces.
 * ApiModelDevice only holds properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;
using WebInstaller.Model;
using System.Collections.Async;

namespace WebInstaller.Services
{
    public class DiscoveryService : IDiscoveryService
    {
        private readonly IApiService _apiService;
        private readonly SNMPV1DiscoveryService _snmpV1DiscoveryService;
        private readonly SNMPV3DiscoveryService _snmpV3DiscoveryService;

        /// <summary>
        /// Null until GetDevices has awaited the API call; replaced on every GetDevices
        /// enumeration.
        /// </summary>
        public IEnumerable<DeviceModel> SupportedDevices { get; set; }

        /// <summary>
        /// Only the class C mask is read here, as the fallback for single-host masks in
        /// GetBroadcastAddresses.
        /// </summary>
        public static readonly IPAddress SubnetMaskClassA = IPAddress.Parse("255.0.0.0");
        public static readonly IPAddress SubnetMaskClassB = IPAddress.Parse("255.255.0.0");
        public static readonly IPAddress SubnetMaskClassC = IPAddress.Parse("255.255.255.0");

        public const int UnusedPort = 8;
        public const int UselessBytes = 48;

        public DiscoveryService(IApiService apiService, SNMPV1DiscoveryService snmpV1DiscoveryService, SNMPV3DiscoveryService snmpV3DiscoveryService)
        {
            _apiService = apiService;
            _snmpV1DiscoveryService = snmpV1DiscoveryService;
            _snmpV3DiscoveryService = snmpV3DiscoveryService;
        }

        /// <summary>
        /// Returns a lazy stream: the API call and discovery start only when a consumer enumerates
        /// it. USB results are produced before network results. Cancellation is logged and ends the
        /// stream quietly, while any other exception is logged and rethrown to the consumer.
        /// </summary>
        public IAsyncEnumerable<DeviceModel> GetDevices(CancellationToken ct)
        {
            Log.Information("Retrieving devices");
            return new AsyncEnumerable<DeviceModel>(async yield =>
            {
                try
                {
                    SupportedDevices = await _apiService.GetSupportedDevices();

                    // An empty supported list means no discovered device could match, so the
                    // stream ends before any hardware is queried.
                    if (SupportedDevices.Count() <= 0)
                        // End call 
                        yield.Break();

                    // USB Discovery
                    foreach (var usbDevice in GetUSBDevices())
                    {
                        // A USB device whose id matches several supported models yields one
                        // DeviceModel per match.
                        foreach (var modelDevice in GetModelFromSupportedListUSB(usbDevice.DeviceID))
                        {
                            // Simulate a delay of 200ms
                            await Task.Delay(200);
                            // The clone keeps the shared template in SupportedDevices unchanged,
                            // so each yielded device gets its own Address and an empty Components
                            // collection.
                            var device = modelDevice.Clone() as DeviceModel;
                            device.Address = usbDevice.Location;
                            device.Components = new ObservableCollection<Model.Component>();
                            await yield.ReturnAsync(device).ConfigureAwait(false);
                            Log.Information("Added USB device {USBDevice} in the discovered list.", usbDevice);
                        }
                    }
                    // NETWORK Discovery
                    await GetNetworkDevices(ct).ForEachAsync(async (networkDevice) =>
                    {
                        if (ct.IsCancellationRequested)
                        {
                            Log.Information("Cancelling network discovery");
                            yield.Break();
                        }
                        foreach (var modelDevice in GetModelFromSupportedListNetwork(networkDevice.ModelName))
                        {
                            // Simulate a delay of 200ms
                            await Task.Delay(200);
                            var device = modelDevice.Clone() as DeviceModel;
                            var ipAddress = networkDevice.IPAddress;
                            // IPv6 results may carry a scope id, for example "fe80::1%12", which
                            // is cut to "fe80::1" before it is stored as the address.
                            var indexOfScope = networkDevice.IPAddress.IndexOf('%');
                            if (indexOfScope != -1)
                            {
                                ipAddress = networkDevice.IPAddress.Substring(0, indexOfScope);
                            }
                            device.Address = ipAddress;
                            device.IsWifiSupported = networkDevice.IsWifiSupported;
                            device.Components = new ObservableCollection<Model.Component>();
                            await yield.ReturnAsync(device).ConfigureAwait(false);
                            Log.Information("Added Network device {NetworkDevice} in the discovered list.", networkDevice);
                        }
                    });
                    Log.Information("Finished retrieving devices");

                }
                catch (OperationCanceledException e)
                {
                    Log.Information(e, "Device Discovery is canceled.");
                }
                catch (Exception e)
                {
                    Log.Error(e, "There was an error while discovering the devices.");
                    throw;
                }

            });
        }


        /// <summary>
        /// Scans WMI USB controller links and returns the text after the last '&amp;' of the first
        /// Dependent value that contains the fixed USBPRINT prefix and every space-separated word
        /// of name, ignoring case. For name "A B", both "a" and "b" must appear. Returns null when
        /// nothing matches.
        /// </summary>
        public string GetUSBLocationFromName(string name)
        {
            using (var managementObjSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice"))
            using (var deviceInstances = managementObjSearcher.Get())
            foreach (ManagementObject deviceInstance in deviceInstances)
            {
                string dependent = deviceInstance["Dependent"].ToString();
                // Case-insensitive match for the serial
                if (dependent.Contains("USBPRINT\\\\JALROVIK") && name.Split(' ').All(n => dependent.ToLower().Contains(n.ToLower())))
                {
                    // A Dependent value ending in &0001" gives 0001, with the trailing quote
                    // trimmed.
                    return dependent.Substring(dependent.LastIndexOf("&") + 1).Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// An iterator, so WMI is queried only when the caller starts enumerating. The searcher is
        /// disposed right after Get, while the returned collection stays open until the loop ends.
        /// </summary>
        public IEnumerable<USBDeviceInfo> GetUSBDevices()
        {
            Log.Information("Starting USB device discovery");
            var managementObjSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
            var devices = managementObjSearcher.Get();
            managementObjSearcher.Dispose();

            foreach (var device in devices)
            {
                // A missing DeviceID property gives null here, because of the as-cast.
                string deviceId = device.GetPropertyValue("DeviceID") as string;
                if (deviceId.StartsWith("USBPRINT\\"))
                {
                    // For "USBPRINT\ABCPRINTER\7&1A2B&0&USB001", id is "ABCPRINTER" (the text
                    // between the first two backslashes) and location is "USB001". If no
                    // USB-plus-digits suffix ends the id, location is an empty string.
                    string id = Regex.Match(deviceId, @"^USBPRINT\\(.*?)\\").Groups[1].Value;
                    string location = Regex.Match(deviceId, @"(USB\d+)$").Groups[1].Value;
                    yield return new USBDeviceInfo() { DeviceID = id, Location = location };
                }
            }

            // This line runs only after the caller has enumerated every entry.
            devices.Dispose();
            Log.Information("Finished USB device discovery");

        }

        /// <summary>
        /// The broadcast and multicast sets are built when this method is called, not when the
        /// stream is enumerated. Each address is then queried in turn, and its devices are streamed
        /// before the next address is tried.
        /// </summary>
        public IAsyncEnumerable<NetworkDeviceInfo> GetNetworkDevices(CancellationToken ct)
        {
            Log.Information("Starting Network device discovery");
            var ipv4BroadcastAddresses = GetBroadcastAddresses();
            var ipv6BroadcastAddresses = GetIPv6BroadcastAddresses();
            var broadcastAddresses = ipv4BroadcastAddresses.Concat(ipv6BroadcastAddresses);
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                foreach (var broadcastAddress in broadcastAddresses)
                {
                    ISNMPDiscoveryService service;
                    // The setting is read again for each address, so a change during discovery
                    // affects the addresses that have not yet been queried.
                    if (!Globals.SNMPSettingsVM.IsV1V2)
                    {
                        service = _snmpV3DiscoveryService;
                    }
                    else
                    {
                        service = _snmpV1DiscoveryService;
                    }

                    await service.DiscoverAllAsync(broadcastAddress, ct).ForEachAsync(async (device) =>
                    {
                        if (ct.IsCancellationRequested)
                        {
                            Log.Information("Cancelling network discovery");
                            yield.Break();
                        }
                        await yield.ReturnAsync(device).ConfigureAwait(false);
                    });
                }
                Log.Information("Finished Network device discovery");
            });
        }

        /// <summary>
        /// The HashSet collapses repeated entries. Addresses without an IPv4 mask are left out,
        /// because GetBroadcastAddress needs one.
        /// </summary>
        private IEnumerable<UnicastIPAddressInformation> GetNetworkInterfaceInformation()
        {
            HashSet<UnicastIPAddressInformation> addresses = new HashSet<UnicastIPAddressInformation>();

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (info.Address.AddressFamily == AddressFamily.InterNetwork && info.IPv4Mask != null)
                        {
                            addresses.Add(info);
                        }
                    }
                }
            }
            return addresses;
        }
        private IEnumerable<IPAddress> GetBroadcastAddresses()
        {
            HashSet<IPAddress> addresses = new HashSet<IPAddress>();
            foreach (var unicastAddr in GetNetworkInterfaceInformation())
            {
                var subnetmask = unicastAddr.IPv4Mask.ToString().Equals("255.255.255.255") ? SubnetMaskClassC : unicastAddr.IPv4Mask;
                var broadcastAddr = GetBroadcastAddress(unicastAddr.Address, subnetmask);
                addresses.Add(broadcastAddr);

            }
            return addresses;
        }

        /// <summary>
        /// Collects the all-nodes multicast address ff02::1 for each active interface. Requiring
        /// the "%" keeps only scoped entries, so every interface contributes its own entry.
        /// </summary>
        private IEnumerable<IPAddress> GetIPv6BroadcastAddresses()
        {
            HashSet<IPAddress> addresses = new HashSet<IPAddress>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.OperationalStatus == OperationalStatus.Up)
                {
                    // It found AddressFamily.InterNetworkV6 (empty address ()) in some multicast address
                    // Or do not support an address with ff02::1:xxxx:xxxx:xxxx
                    foreach (MulticastIPAddressInformation info in nic.GetIPProperties().MulticastAddresses)
                    {
                        if (info.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                            info.Address.ToString().Contains("ff02::1%"))
                        {
                            addresses.Add(info.Address);
                        }
                    }
                }
            }
            return addresses;
        }

        private IPAddress GetBroadcastAddress(IPAddress address, IPAddress mask)
        {
            if (address == null) { throw new ArgumentNullException("address"); }
            if (mask == null) { throw new ArgumentNullException("mask"); }

            byte[] addrBytes = address.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();
            byte[] broadcastAddress = new byte[addrBytes.Length];

            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(addrBytes[i] | (maskBytes[i] ^ 255));
            }

            return new IPAddress(broadcastAddress);
        }

        private bool IsModelInPredefinedList(string modelName)
        {
            // The relative path resolves against the process working directory, and the file is
            // read again on every call.
            var modelsJson = File.ReadAllText(@"Predefined\models.json");
            var parsed = JObject.Parse(modelsJson);
            var models = parsed.SelectToken("models");
            modelName = modelName.ToLower();

            // Expects "models" to be an array of strings and compares each entry with modelName,
            // ignoring case.
            return models.Any(m => m.Value<string>().ToLower().Equals(modelName));
        }

        /// <summary>
        /// Both names are URL-unescaped before a culture-aware, case-insensitive comparison, so
        /// "Model%20X" matches "model x".
        /// </summary>
        private IEnumerable<DeviceModel> GetModelFromSupportedListNetwork(string modelName)
        {
            return SupportedDevices.Where(device => 
				(Uri.UnescapeDataString(device.Name).Equals(Uri.UnescapeDataString(modelName), StringComparison.CurrentCultureIgnoreCase)));
        }

        /// <summary>
        /// Supported entries without a DeviceId never match a USB id.
        /// </summary>
        private IEnumerable<DeviceModel> GetModelFromSupportedListUSB(string deviceId)
        {
            return SupportedDevices.Where(device =>
                device.DeviceId != null && device.DeviceId.Equals(deviceId, StringComparison.CurrentCultureIgnoreCase));
        }
    }

    /// <summary>
    /// A plain property bag for model data. It has no behaviour of its own.
    /// </summary>
    public class ApiModelDevice
    {
        public string Id { get; set; }

        public string DeviceId { get; set; }

        public string Name { get; set; }

        public string HardwareId { get; set; }

        public string ImageUrl { get; set; }

        public bool IsWifiAutoSetupCapable { get; set; }

        public DeviceSeries Series { get; set; }

        public DeviceType Type { get; set; }
    }
}
