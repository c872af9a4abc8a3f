/*
 * Finds SNMP-reachable devices and yields each one as a NetworkDeviceInfo while discovery is still
 * running. For an ordinary address, DiscoverAllAsync hands off to SendAllAsync, which queries
 * every host sharing the address's first three octets, plus configured ranges, in parallel and
 * yields answers in completion order, each checked for Wi-Fi first. For an IPv6 multicast address
 * it sends one v1 GET to the group, and ReceiveAllAsync reads the replies and queries each
 * responder's model name before yielding it. Each network wait is capped by racing against a delay
 * of DiscoveryTimeout, and the read community always comes from Globals.SNMPSettingsVM.
 */
using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Serilog;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    /// <summary>
    /// Holds no instance state; every call builds its own endpoints, messages and UdpClient, so
    /// calls for different addresses share no sockets.
    /// </summary>
    public class SNMPV1DiscoveryService : ISNMPDiscoveryService
    {
        /// <summary>
        /// Standard SNMP agent port; every request in this class is sent to it.
        /// </summary>
        public const int UDPPort = 161;
        /// <summary>
        /// Port on the placeholder result that ReceiveAsync builds for a timeout, cancellation or
        /// disposed socket; ReceiveAllAsync stops reading when a reply endpoint carries this port.
        /// </summary>
        public const int UnusedPort = 8;
        public const int UselessBytes = 48;
        /// <summary>
        /// Milliseconds allowed for each individual wait, not for the whole discovery: the sweep
        /// runs its waits in parallel, while the receive loop restarts the 3000 ms wait after every
        /// reply.
        /// </summary>
        public const int DiscoveryTimeout = 3000;

        /// <summary>
        /// Start discovering all the devices given a ip, for example a VPN ip or a local broadcast, it will return a task of all the result as they are discovered.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public IAsyncEnumerable<NetworkDeviceInfo> DiscoverAllAsync(IPAddress address, CancellationToken ct)
        {
            Log.Debug($"Discover All via SNMPv2: {address}...");
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                try
                {
                    // Checked only here at the start; later cancellation is noticed inside the
                    // loops or through the OperationCanceledException handler below.
                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }
                    // Every address that is not an IPv6 multicast group takes the unicast sweep;
                    // only IPv6 multicast reaches the single send-and-listen path below.
                    if (!address.IsIPv6Multicast)
                    {
                        //I split the wait in an extra task so if one of the task is slow to respond it will not slow down all the other tasks
                        await SendAllAsync(address, DiscoveryTimeout, ct).ForEachAsync(async device =>
                        {
                            // Forwards each device as soon as SendAllAsync yields it, so callers
                            // see results before the sweep finishes.
                            if (ct.IsCancellationRequested)
                            {
                                yield.Break();
                            }
                            await yield.ReturnAsync(device);
                        });

                        return;
                    }

                    // The socket lives only for this branch and is disposed once the receive loop
                    // ends.
                    using (UdpClient udpClient = new UdpClient(address.AddressFamily))
                    {
                        var endPoint = new IPEndPoint(address, UDPPort);
                        udpClient.EnableBroadcast = true;

                        IList<Variable> variables = new List<Variable>() { new Variable(new ObjectIdentifier(new uint[12] { 1, 3, 6, 1, 2, 1, 43, 5, 1, 1, 3, 1 })), };
                        // Built as raw bytes and sent from this client so that replies return to
                        // the same local socket ReceiveAllAsync reads from;
                        // Messenger.NextRequestId gives the request a fresh id.
                        byte[] getBytes = new GetRequestMessage(Messenger.NextRequestId, VersionCode.V1, new OctetString(Globals.SNMPSettingsVM.ReadCommunity), variables).ToBytes();
                        await udpClient.SendAsync(getBytes, getBytes.Length, endPoint);

                        // waitAll is true because one multicast GET can be answered by many
                        // devices, so replies are read until a receive times out.
                        await ReceiveAllAsync(address, udpClient, DiscoveryTimeout, true, ct).ForEachAsync(async device =>
                        {
                            await yield.ReturnAsync(device).ConfigureAwait(false);
                        });

                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the sequence quietly, keeping whatever was already
                    // yielded.
                    Log.Information("Cancelling discovery on {IPAddress}", address);
                }
                catch (SocketException e)
                {
                    // Socket errors also end the sequence without rethrowing, so the caller just
                    // sees a shorter sequence.
                    Log.Warning(e, "There's a problem with socket {IPAddress} port {Port}, we will just continue though", address, UDPPort);
                }
                catch (Exception e)
                {
                    // Any other error is logged and rethrown to whoever is enumerating the
                    // sequence.
                    Log.Error(e, "Error when sending broadcast to this address {IPAddress} port {Port}", address, UDPPort);
                    throw e;
                }
            });
        }

        /// <summary>
        /// Reads replies from udpClient one at a time and, for each sender, asks for its model name
        /// with a blocking Get before yielding it. With waitAll false only one reply is handled;
        /// with true the loop runs until ReceiveAsync returns the UnusedPort placeholder. Errors
        /// are logged and end the sequence instead of propagating.
        /// </summary>
        private IAsyncEnumerable<NetworkDeviceInfo> ReceiveAllAsync(IPAddress address, UdpClient udpClient, int millisecondsTimeout, bool waitAll, CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                try
                {
                    do
                    {
                        if (ct.IsCancellationRequested)
                        {
                            yield.Break();
                        }
                        // Each iteration waits afresh up to millisecondsTimeout, so the loop ends
                        // only after a quiet period of that length.
                        var result = await ReceiveAsync(address, udpClient, millisecondsTimeout, ct);

                        //A timeout or cancellation returns a placeholder on the unused port, we can stop the cycle here
                        if (result.RemoteEndPoint.Port == UnusedPort)
                        {
                            yield.Break();
                        }
                        var ip = result.RemoteEndPoint.Address;
                        string modelName = "";

                        //Try to get the device name
                        try
                        {
                            // GetModelName returns null on socket errors and timeouts, so reading
                            // ModelName then throws and the catch below skips this sender.
                            var networkDeviceInfo = GetModelName(ip, millisecondsTimeout);
                            modelName = networkDeviceInfo.ModelName;
                        }
                        catch
                        {
                            Log.Warning($"Unable to get modelname for endpoint {ip}, this is not a printing device");
                            // continue jumps to the while (waitAll) test, so the next reply is
                            // still read when waitAll is true.
                            continue;
                        }

                        // Responders with an empty name are logged but not yielded.
                        if (string.IsNullOrEmpty(modelName))
                        {
                            Log.Warning($"I found a probable device but it doesn't have a name {ip}");
                        }
                        else
                        {
                            await yield.ReturnAsync(new NetworkDeviceInfo() { IPAddress = ip.ToString(), ModelName = modelName });
                        }

                    } while (waitAll);
                }
                catch (AsyncEnumerationCanceledException) { }
                catch (Exception e)
                {
                    Log.Error(e, "Error on receiving all results on address {IPAddress}", address);
                }
            });
        }

        /// <summary>
        /// Starts one model-name query per candidate address before awaiting any of them, then
        /// yields in the order they finish, so a slow host does not hold back faster ones. For a
        /// full subnet that means 254 GETs in flight at once.
        /// </summary>
        private IAsyncEnumerable<NetworkDeviceInfo> SendAllAsync(IPAddress address, int millisecondsTimeout, CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
           {
               // Duplicates between the subnet and the configured ranges are already removed by
               // the HashSet inside GetAllAddresses.
               IEnumerable<IPAddress> allAddresses = GetAllAddresses(address);
               var tasks = new List<Task<NetworkDeviceInfo>>();

               foreach (var ipAddress in allAddresses)
               {
                   if (ct.IsCancellationRequested)
                   {
                       yield.Break();
                   }

                   // GetModelNameAsync catches all of its own exceptions and returns null, so
                   // awaiting these tasks later does not throw for unreachable hosts.
                   tasks.Add(GetModelNameAsync(ipAddress, millisecondsTimeout));
               }

               // Loop until all tasks are done.
               while (tasks.Any())
               {
                   if (ct.IsCancellationRequested)
                   {
                       yield.Break();
                   }

                   // Identify the first task that completes.
                   Task<NetworkDeviceInfo> completedTask = await Task.WhenAny(tasks);
                   // The task is already finished, so this await only unwraps its value.
                   NetworkDeviceInfo result = await completedTask;
                   //Return the task as soon as it receives an IP
                   //And also check if this IP supports Wifi
                   if (result != null && !string.IsNullOrEmpty(result.ModelName))
                   {
                       // Awaited before yielding, so each result carries its Wi-Fi flag, but the
                       // next finished query waits behind this check for up to
                       // millisecondsTimeout.
                       result.IsWifiSupported = await IsWifiSupported(IPAddress.Parse(result.IPAddress), millisecondsTimeout);
                       await yield.ReturnAsync(result);
                   }

                   // Drop the complete task, so we don't process it again
                   tasks.Remove(completedTask);
               }
           });
        }

        /// <summary>
        /// Waits for a single datagram up to millisecondsTimeout. Instead of throwing on timeout,
        /// cancellation or a disposed client, it returns a one-byte result from loopback port
        /// UnusedPort, which callers treat as the end of input.
        /// </summary>
        private async Task<UdpReceiveResult> ReceiveAsync(IPAddress address, UdpClient udpClient, int millisecondsTimeout, CancellationToken ct)
        {
            try
            {
                Log.Debug($"ReceiveAsync: {address} - Starting...");
                try
                {
                    Task<UdpReceiveResult> task = udpClient.ReceiveAsync();
                    if (task == await Task.WhenAny(task, Task.Delay(millisecondsTimeout)))
                    {
                        // Cancellation is seen only after a datagram has arrived; a datagram
                        // received at that point is dropped in favour of the placeholder.
                        if (ct.IsCancellationRequested)
                        {
                            return new UdpReceiveResult(new byte[1], new IPEndPoint(IPAddress.Loopback, UnusedPort));
                        }

                        Log.Debug($"ReceiveAsync: {address} - Finished");
                        return await task;
                    }

                }
                catch (ObjectDisposedException) { }
            }
            catch (Exception e)
            {
                // Other failures are logged and rethrown to ReceiveAllAsync, whose own catch logs
                // them and ends the sequence.
                Log.Error(e, "Error on receiving UDP Receive result on address {IPAddress}", address);
                throw e;
            }
            // Reached on timeout or ObjectDisposedException.
            return new UdpReceiveResult(new byte[1], new IPEndPoint(IPAddress.Loopback, UnusedPort));
        }

        /// <summary>
        /// Sends a v1 GET and returns the address if a non-null reply arrives within
        /// millisecondsTimeout, or null on timeout, socket error or null reply; other errors are
        /// logged and rethrown.
        /// </summary>
        private async Task<IPAddress> CheckIfAlive(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);

                IList<Variable> variables = new List<Variable>() {
                    new Variable (new ObjectIdentifier (new uint[12] { 1, 3, 6, 1, 2, 1, 43, 5, 1, 1, 3, 1 }))
                };

                var task = Messenger.GetAsync(version, endpoint, community, variables);
                if (task == await Task.WhenAny(task, Task.Delay(millisecondsTimeout)))
                {
                    Log.Debug($"Received response: {address} - Finished");
                    return await task == null ? null : address;
                }

                return null;
            }
            catch (SocketException) { }
            catch (Exception e)
            {
                Log.Error(e, "Error on checking if this IP is alive {IPAddress}", address);
                throw e;
            }
            return null;
        }
        /// <summary>
        /// Blocking form of the model-name query used by ReceiveAllAsync: Messenger.Get applies
        /// millisecondsTimeout itself, and the first returned variable's Data as text becomes
        /// ModelName. Socket errors and the library's TimeoutException return null silently;
        /// anything else is logged and also returns null.
        /// </summary>
        private NetworkDeviceInfo GetModelName(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);

                var variables = new List<Variable>() {
                    new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 1347, 43, 5, 1, 1, 1, 1 }))
                };

                var response = Messenger.Get(version, endpoint, community, variables, millisecondsTimeout);
                Log.Debug($"Received model response: {address} - Finished {response.First().Data}");
                var modelName = response.First().Data.ToString();
                return new NetworkDeviceInfo() { IPAddress = address.ToString(), ModelName = modelName };
            }
            catch (SocketException) { }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException) { }
            catch (Exception e)
            {
                Log.Error(e, "Error on retrieving model name of address {IPAddress}", address);
            }
            return null;
        }
        /// <summary>
        /// Asynchronous form of GetModelName, used by the parallel sweep: the timeout comes from
        /// racing GetAsync against Task.Delay, and a lost race returns null. Every exception is
        /// caught, so the returned task never faults.
        /// </summary>
        private async Task<NetworkDeviceInfo> GetModelNameAsync(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);

                var variables = new List<Variable>() {
                    new Variable (new ObjectIdentifier (new uint[13] { 1, 3, 6, 1, 4, 1, 1347, 43, 5, 1, 1, 1, 1 }))
                };

                var task = Messenger.GetAsync(version, endpoint, community, variables);
                if (task == await Task.WhenAny(task, Task.Delay(millisecondsTimeout)))
                {
                    IList<Variable> response = await task;

                    Log.Debug($"Received model response: {address} - Finished {response.First().Data}");
                    var modelName = response.First().Data.ToString();
                    return new NetworkDeviceInfo() { IPAddress = address.ToString(), ModelName = modelName };
                }

            }
            catch (SocketException) { }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException) { }
            catch (Exception e)
            {
                Log.Error(e, $"Error on retrieving model name of address {address}");
            }
            return null;
        }

        /// <summary>
        /// Checks whether the SNMP enabled device at the given address answers the Wi-Fi query.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private async Task<bool> IsWifiSupported(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);

                var variables = new List<Variable>() {
                    new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 1347, 40, 43, 1, 1, 1, 1 }))
                };

                var task = Messenger.GetAsync(version, endpoint, community, variables);
                // Any reply within the timeout counts as supported; the returned value itself is
                // only logged.
                if (task == await Task.WhenAny(task, Task.Delay(millisecondsTimeout)))
                {
                    IList<Variable> response = await task;
                    Log.Debug($"Received wifi support response: {address} - Finished {response.First().Data}");

                    return true;
                }
            }
            catch (SocketException) { }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException) { }
            catch (Exception e)
            {
                // The agent's NoSuchName error, detected by its text in the exception message,
                // means the queried object is absent, so the answer is false without an error log.
                if (e.Message.Contains("NoSuchName"))
                {
                    Log.Debug($"Received wifi support response: {address} - Finished FALSE");
                    return false;
                }
                Log.Error(e, $"Error on checking wifi support on address {address}");
            }
            // Timeouts, socket errors and other failures are also read as not supported.
            return false;
        }

        /// <summary>
        /// It enumerates all ip contained in one subnet
        /// from the same IP, for example you give 192.168.0.10 you will receive ip from 192.168.0.0 to 192.168.0.255.. except the used one
        /// It also add IP address from the configuration .
        /// </summary>
        /// <param name="ipInfo"></param>
        /// <returns></returns>
        private IEnumerable<IPAddress> GetAllAddresses(IPAddress ipInfo)
        {
            // A set, so an address listed both in the subnet and in a configured range is queried
            // once.
            var result = new HashSet<IPAddress>();

            //add all ip from this local subnet
            string[] splitIp = ipInfo.ToString().Split('.');
            for (int i = 1; i <= 255; i++)
            {
                string ip = $"{splitIp[0]}.{splitIp[1]}.{splitIp[2]}.{i}";
                result.Add(IPAddress.Parse(ip));
            }
            // Removing the input address keeps the sweep from querying it.
            result.Remove(ipInfo);

            //Add all ips from the configuration
            var additionalIPs = Properties.Settings.Default.AdditionalIPs;
            try
            {
                // AdditionalIPs holds a comma-separated list of start-end ranges.
                if (!string.IsNullOrEmpty(additionalIPs))
                {
                    var listOfIps = additionalIPs.Split(',');
                    foreach (var ips in listOfIps)
                    {
                        var ipsSplit = ips.Split('-');
                        // A part without exactly one dash is logged and skipped; later parts are
                        // still processed.
                        if (ipsSplit.Length != 2)
                        {
                            Log.Warning("Invalid range format " + ips);
                        }
                        else
                        {
                            var ipStartSplit = ipsSplit[0].Split('.');
                            var ipEndSplit = ipsSplit[1].Split('.');
                            var ipStart = int.Parse(ipStartSplit[3]);
                            var ipEnd = int.Parse(ipEndSplit[3]);
                            if (ipStart > ipEnd)
                            {
                                Log.Warning("Invalid range, the starting ip cannot be bigger than the ending ip");
                            }
                            else
                            {
                                for (int i = ipStart; i <= ipEnd; i++)
                                {
                                    // Trim strips the space that a list written as "a-b, c-d"
                                    // leaves before the first octet.
                                    string ip = $"{ipStartSplit[0]}.{ipStartSplit[1]}.{ipStartSplit[2]}.{i}".Trim();
                                    result.Add(IPAddress.Parse(ip));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A malformed entry, such as a non-numeric octet, stops the remaining configured
                // ranges, but the subnet addresses and ranges already collected are still
                // returned.
                Log.Error(e, "There was an error while adding additional IPs");
            }
            return result;
        }
    }
}
