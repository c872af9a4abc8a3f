/*
 * Finds SNMPv3 agents on a network and reads each agent's model name and whether it answers a
 * Wi-Fi OID. DiscoverAllAsync builds one discovery request. For a non-multicast address it probes,
 * in parallel, every host that shares the first three octets plus any configured extra ranges,
 * through SendAllAsync, GetModelNameAsync and ReceiveOneAsync. For an IPv6 multicast address it
 * sends once and drains the replies through ReceiveAllAsync. Each Report carrying the discovery
 * message id is answered with an authenticated Get built from Globals.SNMPSettingsVM, and the
 * joined response values become the model name. Devices stream out in arrival order, and a failure
 * for one host is logged or ignored so the scan continues.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Serilog;
using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;
using WebInstaller.ViewModel;

namespace WebInstaller.Services
{
    /// <summary>
    /// Implements ISNMPDiscoveryService over SharpSnmpLib and keeps no state between scans. Each
    /// call builds its own messages and sockets. Credentials and timeouts are read from
    /// Globals.SNMPSettingsVM when a reply is handled, so settings changed during a scan apply to
    /// hosts handled later.
    /// </summary>
    public class SNMPV3DiscoveryService : ISNMPDiscoveryService
    {
        /// <summary>
        /// SNMP agent port; every discovery probe and every authenticated Get is sent here.
        /// </summary>
        public const int UDPPort = 161;
        /// <summary>
        /// Port of the placeholder result that ReceiveAsync returns when no datagram arrived in
        /// time. Every caller compares RemoteEndPoint.Port with it to tell "nothing received" apart
        /// from a real reply.
        /// </summary>
        public const int UnusedPort = 8;
        public const int UselessBytes = 48;
        public const int DiscoveryTimeout = 3000;

        /// <summary>
        /// Object identifier requested by the authenticated Get; the response values, joined as
        /// text, become NetworkDeviceInfo.ModelName.
        /// </summary>
        public uint[] OID_MODELNAME = new uint[] { 1, 3, 6, 1, 4, 1, 1347, 43, 5, 1, 1, 1, 1 };
        /// <summary>
        /// Object identifier requested by ReceiveWifiSupportedAsync; a device counts as Wi-Fi
        /// capable unless the joined response text is NoSuchInstance.
        /// </summary>
        public uint[] OID_WIFISUPPORTED = new uint[] { 1, 3, 6, 1, 4, 1, 1347, 40, 43, 1, 1, 1, 1 };

        /// <summary>
        /// Registry with no users, used only to parse the discovery Reports, which arrive before
        /// any user credentials are applied.
        /// </summary>
        private static readonly UserRegistry EmptyUserRegistry = new UserRegistry();
        /// <summary>
        /// Security parameters with empty and zero fields, shared by every discovery request, so
        /// the probe names no user and carries no agent engine values.
        /// </summary>
        private static readonly SecurityParameters DefaultSecurityParameters = new SecurityParameters(OctetString.Empty, Integer32.Zero, Integer32.Zero, OctetString.Empty, OctetString.Empty, OctetString.Empty);

        /// <summary>
        /// Returns a lazy sequence: nothing is sent until a consumer starts enumerating, and each
        /// enumeration builds a new request with new ids.
        /// </summary>
        public IAsyncEnumerable<NetworkDeviceInfo> DiscoverAllAsync(IPAddress address, CancellationToken ct)
        {
            Log.Debug(string.Format("Discover All via SNMPv3: {0}...", address));
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                // Fresh ids from the library counters. The same messageId goes on the probe and is
                // later compared with each incoming Report, so Reports for other requests are
                // rejected.
                int messageId = Messenger.NextMessageId;
                int requestId = Messenger.NextRequestId;
                // Hand-built Report that serves only as the template the GetRequestMessage
                // constructor reads its header and security fields from; the Reportable flag asks
                // the agent to answer with a Report.
                var discoveryReport = new ReportMessage(
                    VersionCode.V3,
                    new Header(new Integer32(messageId), new Integer32(Messenger.MaxMessageSize), Levels.Reportable),
                    DefaultSecurityParameters,
                    new Scope(OctetString.Empty, OctetString.Empty, new GetRequestPdu(requestId, new List<Variable>())),
                    DefaultPrivacyProvider.DefaultPair,
                    null);
                // The discovery probe: a V3 Get with no variables and no user. Its bytes are
                // reused unchanged for every host in this scan, so every valid Report must carry
                // this messageId.
                ISnmpMessage broadcastRequest = new GetRequestMessage(VersionCode.V3, messageId, requestId, OctetString.Empty, OctetString.Empty, new List<Variable>(), DefaultPrivacyProvider.DefaultPair, Messenger.MaxMessageSize, discoveryReport);

                try
                {
                    // Checked once before any network work; a token that is already cancelled
                    // gives an empty sequence.
                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }

                    // Every address that is not IPv6 multicast, IPv4 included, takes the per-host
                    // sweep. Only an IPv6 multicast address gets a single datagram whose replies
                    // are collected from many agents.
                    if (!address.IsIPv6Multicast)
                    {
                        // ForEachAsync gets a default token, so ct stops this loop only through
                        // the checks in this callback and inside SendAllAsync.
                        await SendAllAsync(address, broadcastRequest, DiscoveryTimeout, ct).ForEachAsync(async device =>
                        {
                            if (ct.IsCancellationRequested)
                            {
                                yield.Break();
                            }
                            // Each device is passed on as soon as its probe completes, so output
                            // follows completion order, not address order.
                            await yield.ReturnAsync(device);
                        }, default(CancellationToken));
                        // Ends the sweep path so that the multicast code below runs only for IPv6
                        // multicast.
                        return;
                    }

                    // One client both sends the probe and reads the replies, so replies come back
                    // on the local port that ReceiveAllAsync reads. Disposing the client at the
                    // end of the block also ends any receive still pending.
                    using (var udpClient = new UdpClient(address.AddressFamily))
                    {
                        var endPoint = new IPEndPoint(address, UDPPort);
                        udpClient.EnableBroadcast = true;
                        byte[] bytes = broadcastRequest.ToBytes();
                        // Sent once with no resend, so a lost datagram means that agent is not
                        // found in this scan.
                        await udpClient.SendAsync(bytes, bytes.Length, endPoint);
                        // Reads replies until a full receive wait passes with no datagram; see
                        // ReceiveAllAsync.
                        await ReceiveAllAsync(address, broadcastRequest, udpClient, ct).ForEachAsync(async device =>
                        {
                            if (ct.IsCancellationRequested)
                            {
                                yield.Break();
                            }
                            await yield.ReturnAsync(device).ConfigureAwait(false);
                        }, default(CancellationToken));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the sequence quietly, and devices already yielded stay
                    // with the consumer.
                    Log.Information("Cancelling discovery on {IPAddress}", address);
                }
                catch (SocketException ex)
                {
                    // Socket errors end the scan without throwing, so the consumer sees a shorter
                    // sequence, not a failure.
                    Log.Warning(ex, "There's a problem with socket {IPAddress} port {Port}, we will just continue though", address, UDPPort);
                }
                catch (Exception ex)
                {
                    // Any other error is logged and rethrown into the consumer's enumeration.
                    Log.Error(ex, "Error when sending broadcast to this address {IPAddress} port {Port}", address, UDPPort);
                    throw ex;
                }
            });
        }

        /// <summary>
        /// Probes each candidate address in parallel and yields devices as their probes finish.
        /// Every probe task starts before the first await, so one socket per candidate can be open
        /// at once. For example, a plain sweep with no extra ranges opens 254 sockets.
        /// </summary>
        private IAsyncEnumerable<NetworkDeviceInfo> SendAllAsync(IPAddress address, ISnmpMessage broadcastRequest, int millisecondsTimeout, CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                // Candidates from GetAllAddresses: the sibling addresses plus the configured
                // ranges, without duplicates.
                IEnumerable<IPAddress> allAddresses = GetAllAddresses(address);
                var tasks = new List<Task<NetworkDeviceInfo>>();
                foreach (IPAddress target in allAddresses)
                {
                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }
                    // Not awaited here; each probe runs its own send, receive and authenticated
                    // Get at the same time as the others.
                    Task<NetworkDeviceInfo> task = GetModelNameAsync(target, broadcastRequest, millisecondsTimeout, ct);
                    tasks.Add(task);
                }

                // Handles tasks in completion order. WhenAny returns whichever probe finished
                // first, and that probe is then removed, so the loop body runs once per candidate.
                while (tasks.Any())
                {
                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }
                    Task<NetworkDeviceInfo> completedTask = await Task.WhenAny(tasks);
                    // The task is already complete, so this does not wait. GetModelNameAsync
                    // catches its own errors and returns null, so a failed probe shows up here as
                    // null rather than as an exception.
                    NetworkDeviceInfo result = await completedTask;
                    // Only agents that answered the model-name Get with non-empty text are
                    // reported; silent addresses and failed exchanges produce no output.
                    if (result != null && !string.IsNullOrEmpty(result.ModelName))
                    {
                        // A second probe and Get for each device found, awaited before the next
                        // finished probe is handled. The IP is parsed back from the string stored
                        // in the result.
                        result.IsWifiSupported = await IsWifiSupported(IPAddress.Parse(result.IPAddress), broadcastRequest, millisecondsTimeout, ct);
                        await yield.ReturnAsync(result);
                    }
                    // Without this removal, the same completed task would win every later WhenAny
                    // and the loop would never end.
                    tasks.Remove(completedTask);
                }
            });
        }

        /// <summary>
        /// Handles the replies to one probe sent to a multicast address. It reads datagrams from
        /// udpClient until a receive wait times out, and for each valid Report it runs the
        /// authenticated model-name Get against the sender. A problem with one sender is logged or
        /// ignored, and the loop moves on to the next datagram.
        /// </summary>
        private IAsyncEnumerable<NetworkDeviceInfo> ReceiveAllAsync(IPAddress address, ISnmpMessage broadcastRequest, UdpClient udpClient, CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(async yield =>
            {
                try
                {
                    // Left only through Break: on cancellation or when ReceiveAsync returns its
                    // timeout placeholder.
                    while (true)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            yield.Break();
                        }
                        // Waits at most the settings timeout for each datagram. The wait restarts
                        // after every reply, so the scan lasts until the agents have been silent
                        // for one full timeout.
                        UdpReceiveResult received = await ReceiveAsync(address, udpClient, Globals.SNMPSettingsVM.Timeout);
                        // Placeholder from ReceiveAsync: nothing arrived in time or the receive
                        // raised a SocketException, so the sequence ends.
                        if (received.RemoteEndPoint.Port == UnusedPort)
                        {
                            yield.Break();
                        }
                        IPAddress remoteIP = received.RemoteEndPoint.Address;
                        try
                        {
                            // Only the first message in the datagram is used; a datagram that does
                            // not parse throws and is handled by the catches at the end of this
                            // block.
                            ISnmpMessage message = MessageFactory.ParseMessages(received.Buffer, EmptyUserRegistry)[0];
                            // Datagrams that are not Reports are ignored, and the wait for the
                            // next datagram starts again.
                            if (message.TypeCode() != SnmpType.ReportPdu)
                            {
                                continue;
                            }

                            int broadcastId = broadcastRequest.MessageId();
                            int reportId = message.MessageId();
                            // A Report for some other request is logged here. The throw is caught
                            // by the general catch below, which logs it again and moves on to the
                            // next datagram.
                            if (reportId != broadcastId)
                            {
                                Log.Error(string.Format("ReceiveAllAsync: {0}: Report - Invalid responseId({1}) != requestId({2})", address, reportId, broadcastId));
                                throw new Exception("Invalid responseId");
                            }

                            // The Report carries the agent's engine values; passing it into the
                            // Get below lets the authenticated request use them.
                            var report = (ReportMessage)message;
                            IList<Variable> variables = new List<Variable>
                            {
                                new Variable(new ObjectIdentifier(OID_MODELNAME))
                            };
                            // These defaults mean no authentication and no privacy. They stay in
                            // effect when IsAuthenticationEnabled is false or when SelectedHash
                            // matches none of the names below.
                            IAuthenticationProvider authentication = DefaultAuthenticationProvider.Instance;
                            IPrivacyProvider privacy = new DefaultPrivacyProvider(authentication);
                            SNMPSettingsViewModel settings = Globals.SNMPSettingsVM;
                            if (settings.IsAuthenticationEnabled)
                            {
                                // The names are compared with Equals, so case must match exactly:
                                // "MD5" would leave the default provider in place.
                                if (settings.SelectedHash.Equals("md5"))
                                {
                                    authentication = new MD5AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                                }
                                else if (settings.SelectedHash.Equals("sha1"))
                                {
                                    authentication = new SHA1AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                                }
                                else if (settings.SelectedHash.Equals("sha224"))
                                {
                                    authentication = new Model.SNMPv3.SHA224AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                                }
                                else if (settings.SelectedHash.Equals("sha256"))
                                {
                                    authentication = new SHA256AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                                }
                                else if (settings.SelectedHash.Equals("sha384"))
                                {
                                    authentication = new SHA384AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                                }
                                else if (settings.SelectedHash.Equals("sha512"))
                                {
                                    authentication = new SHA512AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                                }
                            }
                            // The privacy provider wraps the chosen authentication provider. With
                            // privacy off, a plain provider is built over it, so the Get is still
                            // authenticated when a hash was chosen.
                            if (settings.IsPrivacyEnabled)
                            {
                                if (settings.SelectedEncryption.Equals("des"))
                                {
                                    privacy = new DESPrivacyProvider(new OctetString(settings.PrivacyPassword), authentication);
                                }
                                else if (settings.SelectedEncryption.Equals("aes"))
                                {
                                    privacy = new AESPrivacyProvider(new OctetString(settings.PrivacyPassword), authentication);
                                }
                            }
                            else
                            {
                                privacy = new DefaultPrivacyProvider(authentication);
                            }

                            // Authenticated Get for OID_MODELNAME under settings.Username, with
                            // new ids distinct from the probe's. The report argument supplies the
                            // agent's engine values.
                            ISnmpMessage generalResetRequest = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(settings.Username), variables, privacy, Messenger.MaxMessageSize, report);
                            ISnmpMessage generalResetResponse = null;
                            try
                            {
                                // Blocks this enumeration until GetAsync returns. With retry set
                                // to 1 there is a single attempt, and a timeout ends in a
                                // SocketException that the catch below absorbs, leaving the
                                // response null.
                                generalResetResponse = GetAsync(generalResetRequest, remoteIP, UDPPort, settings.Timeout, 1).ConfigureAwait(false).GetAwaiter().GetResult();
                            }
                            catch (SocketException)
                            {
                            }
                            catch (Exception ex)
                            {
                                Log.Error(string.Format("ReceiveAllAsync: {0}: GetAsync(General Reset) from {1}: {2}", address, remoteIP, ex));
                            }

                            // Null means there was no answer in time, or an error was already
                            // logged just above.
                            if (generalResetResponse == null)
                            {
                                // Logged for this sender only; the loop goes on to the next
                                // datagram.
                                Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Device is not responding", address, remoteIP));
                                continue;
                            }

                            SnmpType responseType = generalResetResponse.TypeCode();
                            if (responseType != SnmpType.ResponsePdu)
                            {
                                Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Response Type Code: {2}", address, remoteIP, responseType));
                                continue;
                            }

                            // A response whose id does not match this Get is rejected, so a stale
                            // reply to an earlier request cannot supply a model name.
                            int requestId = generalResetRequest.MessageId();
                            int responseId = generalResetResponse.MessageId();
                            if (responseId != requestId)
                            {
                                Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Invalid responseId({2}) != requestId({3})", address, remoteIP, responseId, requestId));
                                continue;
                            }

                            // A nonzero error status from the agent means the Get failed, so no
                            // model name is taken.
                            int errorStatus = generalResetResponse.Pdu().ErrorStatus.ToInt32();
                            if (errorStatus != 0)
                            {
                                Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Error status: {2}", address, remoteIP, errorStatus));
                                continue;
                            }

                            // Builds the model name by joining each returned value's text with ",
                            // " and writing n/a for a null value. For the single OID requested
                            // here, the result is just that one value's text.
                            var builder = new StringBuilder();
                            IList<Variable> results = generalResetResponse.Pdu().Variables;
                            for (int index = 0; index < results.Count; index++)
                            {
                                if (index != 0)
                                {
                                    builder.Append(", ");
                                }
                                ISnmpData data = results[index].Data;
                                if (data != null)
                                {
                                    builder.Append(data.ToString());
                                }
                                else
                                {
                                    builder.Append("n/a");
                                }
                            }
                            Log.Information(string.Format("Discover {0} - Found {1} (General Reset: {2})", address, remoteIP, builder.ToString()));
                            string modelName = builder.ToString();
                            // Empty only when the response holds no variables. The throw is caught
                            // below and logged, and the loop continues.
                            if (string.IsNullOrEmpty(modelName))
                            {
                                throw new Exception("No model name");
                            }
                            // Yielded inside the loop, so the consumer receives each device before
                            // the next datagram is read.
                            await yield.ReturnAsync(new NetworkDeviceInfo { IPAddress = remoteIP.ToString(), ModelName = modelName });
                        }
                        catch (SocketException)
                        {
                        }
                        catch (ArgumentException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // Reached for all errors except socket and argument errors, including
                            // the invalid-id and no-model-name throws above. Socket and argument
                            // errors are dropped without a log, and in every case the loop reads
                            // the next datagram.
                            Log.Error(string.Format("ReceiveAllAsync: {0}: Processing General Reset from {1}: {2}", address, remoteIP, ex));
                        }
                    }
                }
                catch (AsyncEnumerationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // An error escaping the per-datagram handling ends the sequence after this log
                    // line; it is not rethrown.
                    Log.Error(ex, "Error on receiving all results on address {IPAddress}", address);
                }
            });
        }

        /// <summary>
        /// Single-reply version of the handling in ReceiveAllAsync, used by the per-host sweep. It
        /// reads one datagram and, if it is the Report for broadcastRequest, runs the authenticated
        /// model-name Get against the sender. It returns null on cancellation, timeout, a
        /// non-Report, any failed check or any caught exception, so callers only need a null test.
        /// </summary>
        private async Task<NetworkDeviceInfo> ReceiveOneAsync(IPAddress address, ISnmpMessage broadcastRequest, UdpClient udpClient, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }
            try
            {
                // Waits up to the settings timeout for this host's Report.
                UdpReceiveResult received = await ReceiveAsync(address, udpClient, Globals.SNMPSettingsVM.Timeout);
                // Timeout placeholder: this host sent nothing back.
                if (received.RemoteEndPoint.Port == UnusedPort)
                {
                    return null;
                }
                // The Get below goes to whichever address the Report came from.
                IPAddress remoteIP = received.RemoteEndPoint.Address;
                ISnmpMessage message = MessageFactory.ParseMessages(received.Buffer, EmptyUserRegistry)[0];
                if (message.TypeCode() != SnmpType.ReportPdu)
                {
                    return null;
                }

                int broadcastId = broadcastRequest.MessageId();
                int reportId = message.MessageId();
                // The throw is caught by the general catch at the end, which logs it and returns
                // null.
                if (reportId != broadcastId)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: Report - Invalid responseId({1}) != requestId({2})", address, reportId, broadcastId));
                    throw new Exception("Invalid responseId");
                }

                var report = (ReportMessage)message;
                IList<Variable> variables = new List<Variable> { new Variable(new ObjectIdentifier(OID_MODELNAME)) };
                // Same credential selection as in ReceiveAllAsync and ReceiveWifiSupportedAsync; a
                // change to one copy has to be made in all three for the paths to agree.
                IAuthenticationProvider authentication = DefaultAuthenticationProvider.Instance;
                IPrivacyProvider privacy = new DefaultPrivacyProvider(authentication);
                SNMPSettingsViewModel settings = Globals.SNMPSettingsVM;
                if (settings.IsAuthenticationEnabled)
                {
                    if (settings.SelectedHash.Equals("md5"))
                    {
                        authentication = new MD5AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha1"))
                    {
                        authentication = new SHA1AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha224"))
                    {
                        authentication = new Model.SNMPv3.SHA224AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha256"))
                    {
                        authentication = new SHA256AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha384"))
                    {
                        authentication = new SHA384AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha512"))
                    {
                        authentication = new SHA512AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                }
                if (settings.IsPrivacyEnabled)
                {
                    if (settings.SelectedEncryption.Equals("des"))
                    {
                        privacy = new DESPrivacyProvider(new OctetString(settings.PrivacyPassword), authentication);
                    }
                    else if (settings.SelectedEncryption.Equals("aes"))
                    {
                        privacy = new AESPrivacyProvider(new OctetString(settings.PrivacyPassword), authentication);
                    }
                }
                else
                {
                    privacy = new DefaultPrivacyProvider(authentication);
                }

                // Authenticated Get for OID_MODELNAME with new ids; the Report supplies the
                // agent's engine values.
                ISnmpMessage generalResetRequest = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(settings.Username), variables, privacy, Messenger.MaxMessageSize, report);
                ISnmpMessage generalResetResponse = null;
                try
                {
                    // Awaited, unlike the blocking GetAsync call in ReceiveAllAsync. With retry
                    // set to 1, GetOneAsync throws a SocketException after one missed attempt, and
                    // the catch below leaves the response null.
                    generalResetResponse = await GetOneAsync(generalResetRequest, remoteIP, UDPPort, settings.Timeout, 1).ConfigureAwait(false);
                }
                catch (SocketException)
                {
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: GetAsync(General Reset) from {1}: {2}", address, remoteIP, ex));
                }

                // Null means there was no answer within settings.Timeout, or an error was logged
                // just above.
                if (generalResetResponse == null)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Device is not responding", address, remoteIP));
                    return null;
                }

                SnmpType responseType = generalResetResponse.TypeCode();
                if (responseType != SnmpType.ResponsePdu)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Response Type Code: {2}", address, remoteIP, responseType));
                    return null;
                }

                int requestId = generalResetRequest.MessageId();
                int responseId = generalResetResponse.MessageId();
                // Rejects a reply whose id belongs to a different request.
                if (responseId != requestId)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Invalid responseId({2}) != requestId({3})", address, remoteIP, responseId, requestId));
                    return null;
                }

                int errorStatus = generalResetResponse.Pdu().ErrorStatus.ToInt32();
                if (errorStatus != 0)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Error status: {2}", address, remoteIP, errorStatus));
                    return null;
                }

                // Joined with the same rule as in ReceiveAllAsync: ", " between values and n/a for
                // a null value.
                var builder = new StringBuilder();
                IList<Variable> results = generalResetResponse.Pdu().Variables;
                for (int index = 0; index < results.Count; index++)
                {
                    if (index != 0)
                    {
                        builder.Append(", ");
                    }
                    ISnmpData data = results[index].Data;
                    if (data != null)
                    {
                        builder.Append(data.ToString());
                    }
                    else
                    {
                        builder.Append("n/a");
                    }
                }
                Log.Information(string.Format("Discover {0} - Found {1} (General Reset: {2})", address, remoteIP, builder.ToString()));
                string modelName = builder.ToString();
                if (string.IsNullOrEmpty(modelName))
                {
                    // Caught by the general catch below, which turns it into a null result after
                    // logging.
                    throw new Exception("No model name");
                }
                return new NetworkDeviceInfo { IPAddress = remoteIP.ToString(), ModelName = modelName };
            }
            catch (SocketException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("ReceiveAllAsync: {0}: Processing General Reset: {1}", address, ex));
            }
            // Reached after every swallowed or logged exception, so nothing thrown inside this
            // method reaches GetModelNameAsync.
            return null;
        }

        /// <summary>
        /// Same flow as ReceiveOneAsync, but it requests OID_WIFISUPPORTED and returns a flag
        /// instead of a device. A missing reply, a failed check or an exception gives false, so
        /// false means either no Wi-Fi support or that the question could not be answered.
        /// </summary>
        private async Task<bool> ReceiveWifiSupportedAsync(IPAddress address, ISnmpMessage broadcastRequest, UdpClient udpClient, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return false;
            }
            try
            {
                UdpReceiveResult received = await ReceiveAsync(address, udpClient, Globals.SNMPSettingsVM.Timeout);
                if (received.RemoteEndPoint.Port == UnusedPort)
                {
                    return false;
                }
                IPAddress remoteIP = received.RemoteEndPoint.Address;
                ISnmpMessage message = MessageFactory.ParseMessages(received.Buffer, EmptyUserRegistry)[0];
                if (message.TypeCode() != SnmpType.ReportPdu)
                {
                    return false;
                }

                int broadcastId = broadcastRequest.MessageId();
                int reportId = message.MessageId();
                if (reportId != broadcastId)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: Report - Invalid responseId({1}) != requestId({2})", address, reportId, broadcastId));
                    throw new Exception("Invalid responseId");
                }

                var report = (ReportMessage)message;
                // The only difference from the request in ReceiveOneAsync is the Wi-Fi OID.
                IList<Variable> variables = new List<Variable> { new Variable(new ObjectIdentifier(OID_WIFISUPPORTED)) };
                IAuthenticationProvider authentication = DefaultAuthenticationProvider.Instance;
                IPrivacyProvider privacy = new DefaultPrivacyProvider(authentication);
                SNMPSettingsViewModel settings = Globals.SNMPSettingsVM;
                if (settings.IsAuthenticationEnabled)
                {
                    if (settings.SelectedHash.Equals("md5"))
                    {
                        authentication = new MD5AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha1"))
                    {
                        authentication = new SHA1AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha224"))
                    {
                        authentication = new Model.SNMPv3.SHA224AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha256"))
                    {
                        authentication = new SHA256AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha384"))
                    {
                        authentication = new SHA384AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                    else if (settings.SelectedHash.Equals("sha512"))
                    {
                        authentication = new SHA512AuthenticationProvider(new OctetString(settings.AuthenticationPassword));
                    }
                }
                if (settings.IsPrivacyEnabled)
                {
                    if (settings.SelectedEncryption.Equals("des"))
                    {
                        privacy = new DESPrivacyProvider(new OctetString(settings.PrivacyPassword), authentication);
                    }
                    else if (settings.SelectedEncryption.Equals("aes"))
                    {
                        privacy = new AESPrivacyProvider(new OctetString(settings.PrivacyPassword), authentication);
                    }
                }
                else
                {
                    privacy = new DefaultPrivacyProvider(authentication);
                }

                ISnmpMessage generalResetRequest = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(settings.Username), variables, privacy, Messenger.MaxMessageSize, report);
                ISnmpMessage generalResetResponse = null;
                try
                {
                    generalResetResponse = await GetOneAsync(generalResetRequest, remoteIP, UDPPort, settings.Timeout, 1).ConfigureAwait(false);
                }
                catch (SocketException)
                {
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: GetAsync(General Reset) from {1}: {2}", address, remoteIP, ex));
                }

                if (generalResetResponse == null)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Device is not responding", address, remoteIP));
                    return false;
                }

                SnmpType responseType = generalResetResponse.TypeCode();
                if (responseType != SnmpType.ResponsePdu)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Response Type Code: {2}", address, remoteIP, responseType));
                    return false;
                }

                int requestId = generalResetRequest.MessageId();
                int responseId = generalResetResponse.MessageId();
                if (responseId != requestId)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Invalid responseId({2}) != requestId({3})", address, remoteIP, responseId, requestId));
                    return false;
                }

                int errorStatus = generalResetResponse.Pdu().ErrorStatus.ToInt32();
                if (errorStatus != 0)
                {
                    Log.Error(string.Format("ReceiveAllAsync: {0}: General Reset {1} - Error status: {2}", address, remoteIP, errorStatus));
                    return false;
                }

                // Joined the same way as the model name; with one variable, the text is that
                // value's ToString.
                var builder = new StringBuilder();
                IList<Variable> results = generalResetResponse.Pdu().Variables;
                for (int index = 0; index < results.Count; index++)
                {
                    if (index != 0)
                    {
                        builder.Append(", ");
                    }
                    ISnmpData data = results[index].Data;
                    if (data != null)
                    {
                        builder.Append(data.ToString());
                    }
                    else
                    {
                        builder.Append("n/a");
                    }
                }
                Log.Information(string.Format("Discover {0} - Found {1} (General Reset: {2})", address, remoteIP, builder.ToString()));
                // True for any answer other than NoSuchInstance, compared ignoring case under the
                // current culture. For example, the text "1" or any other string gives true.
                return !builder.ToString().Equals("NoSuchInstance", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (SocketException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("ReceiveAllAsync: {0}: Processing General Reset: {1}", address, ex));
            }
            // Reached after any swallowed or logged exception, so failures report as no Wi-Fi
            // support.
            return false;
        }

        /// <summary>
        /// Waits for one datagram on udpClient for at most millisecondsTimeout. When the wait runs
        /// out or the receive raises a SocketException, it returns a placeholder: a 1-byte buffer
        /// from the loopback address on UnusedPort, which callers recognise by its port. After a
        /// timeout the receive task is left running and ends when the caller disposes the client.
        /// </summary>
        private async Task<UdpReceiveResult> ReceiveAsync(IPAddress address, UdpClient udpClient, int millisecondsTimeout)
        {
            try
            {
                Task<UdpReceiveResult> task = udpClient.ReceiveAsync();
                // Races the receive against a delay. For example, with a 2000 ms timeout and a
                // reply after 500 ms, the receive wins and its datagram is returned; with no
                // reply, the delay wins after 2000 ms and the placeholder below is returned.
                if (await Task.WhenAny(task, Task.Delay(millisecondsTimeout)) == task)
                {
                    return await task;
                }
            }
            catch (SocketException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on receiving UDP Receive result on address {IPAddress}", address);
                // Errors other than socket errors are logged and rethrown to the caller.
                throw ex;
            }
            return new UdpReceiveResult(new byte[1], new IPEndPoint(IPAddress.Loopback, UnusedPort));
        }

        /// <summary>
        /// Sends request to address and port and waits synchronously for the response, using a new
        /// socket for each of up to retry attempts. The do-while always makes at least one attempt,
        /// so retry 0 or 1 means one try and retry 3 means three. Timeouts, disposed sockets,
        /// cancellation, and socket errors with code OperationAborted or TimedOut count as missed
        /// attempts; other socket errors are logged and rethrown. When every attempt misses, it
        /// throws a SocketException with a fixed error code, which callers treat as no answer.
        /// </summary>
        internal static async Task<ISnmpMessage> GetAsync(ISnmpMessage request, IPAddress address, int port, int millisecondsTimeout, int retry)
        {
            var receiver = new IPEndPoint(address, port);
            do
            {
                try
                {
                    // The socket exists only for this attempt; the using block closes it before
                    // the next try.
                    using (Socket socket = receiver.GetSocket())
                    {
                        // GetResponse sends the request and blocks for up to millisecondsTimeout
                        // waiting for the reply. The method contains no await, so the caller's
                        // thread is held for the whole exchange.
                        return request.GetResponse(millisecondsTimeout, receiver, socket);
                    }
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (OperationCanceledException)
                {
                }
                catch (SocketException ex)
                {
                    // Only these two codes count as a miss; any other socket error ends all
                    // retries at once.
                    if (ex.SocketErrorCode != SocketError.OperationAborted && ex.SocketErrorCode != SocketError.TimedOut)
                    {
                        Log.Error(ex, "Error on retrieving response async {address} {port}", address, port);
                        throw;
                    }
                }
                // Counts down after each miss. For example, retry 2 gives a second attempt, and
                // the loop ends once the counter reaches 0.
                retry--;
            } while (retry > 0);
            // Reached only after every attempt missed; callers catch SocketException to mean no
            // answer.
            throw new SocketException(10060);
        }

        /// <summary>
        /// Like GetAsync, but the asynchronous send has no timeout, so each attempt is raced
        /// against Task.Delay. When the delay wins, the attempt counts as a miss and the pending
        /// task is abandoned with its socket closed.
        /// </summary>
        internal static async Task<ISnmpMessage> GetOneAsync(ISnmpMessage request, IPAddress address, int port, int millisecondsTimeout, int retry)
        {
            var receiver = new IPEndPoint(address, port);
            do
            {
                try
                {
                    // Closing the socket also ends an abandoned pending receive.
                    using (Socket socket = receiver.GetSocket())
                    {
                        Task<ISnmpMessage> task = request.GetResponseAsync(receiver, socket);
                        // For example, with a 2000 ms timeout and no reply, the delay wins, the
                        // using block closes the socket, and the retry counter drops. With retry
                        // 1, the SocketException below is then thrown.
                        if (await Task.WhenAny(task, Task.Delay(millisecondsTimeout)) == task)
                        {
                            // Awaiting the finished task rethrows any send or parse error, which
                            // the catches below sort into a miss or a rethrow.
                            return await task;
                        }
                    }
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (OperationCanceledException)
                {
                }
                catch (SocketException ex)
                {
                    // Same rule as in GetAsync: only aborted and timed-out socket errors are
                    // treated as a miss.
                    if (ex.SocketErrorCode != SocketError.OperationAborted && ex.SocketErrorCode != SocketError.TimedOut)
                    {
                        Log.Error(ex, "Error on retrieving response async {address} {port}", address, port);
                        throw;
                    }
                }
                // At least one attempt is always made, as in GetAsync.
                retry--;
            } while (retry > 0);
            throw new SocketException(10060);
        }

        /// <summary>
        /// Probes one address by sending the shared discovery bytes to its SNMP port from a new
        /// client, then lets ReceiveOneAsync read the Report and run the authenticated Get. It
        /// returns null on any failure, including socket errors from the send, so SendAllAsync
        /// never receives an exception for a single host.
        /// </summary>
        private async Task<NetworkDeviceInfo> GetModelNameAsync(IPAddress address, ISnmpMessage broadcastRequest, int millisecondsTimeout, CancellationToken ct)
        {
            try
            {
                // The client is disposed when ReceiveOneAsync returns, which also ends any receive
                // that was left pending.
                using (var udpClient = new UdpClient(address.AddressFamily))
                {
                    var endPoint = new IPEndPoint(address, UDPPort);
                    udpClient.EnableBroadcast = true;
                    byte[] bytes = broadcastRequest.ToBytes();
                    await udpClient.SendAsync(bytes, bytes.Length, endPoint);
                    return await ReceiveOneAsync(address, broadcastRequest, udpClient, ct);
                }
            }
            catch (SocketException)
            {
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, string.Format("Error on retrieving model name of address {0}", address));
            }
            return null;
        }

        /// <summary>
        /// Repeats the discovery probe to a device already found, because ReceiveWifiSupportedAsync
        /// needs a fresh Report from that agent before sending its Get. It returns false on any
        /// failure, including socket errors from the send.
        /// </summary>
        private async Task<bool> IsWifiSupported(IPAddress address, ISnmpMessage broadcastRequest, int millisecondsTimeout, CancellationToken ct)
        {
            try
            {
                using (var udpClient = new UdpClient(address.AddressFamily))
                {
                    var endPoint = new IPEndPoint(address, UDPPort);
                    udpClient.EnableBroadcast = true;
                    byte[] bytes = broadcastRequest.ToBytes();
                    await udpClient.SendAsync(bytes, bytes.Length, endPoint);
                    return await ReceiveWifiSupportedAsync(address, broadcastRequest, udpClient, ct);
                }
            }
            catch (SocketException)
            {
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, string.Format("Error on checking wifi support on address {0}", address));
            }
            return false;
        }

        /// <summary>
        /// Builds the set of addresses to probe from a dotted IPv4 address. It takes last octets 1
        /// to 255 with the first three octets of ipInfo, removes ipInfo itself, then adds the
        /// ranges from the AdditionalIPs setting. For example, ipInfo a.b.c.20 gives a.b.c.1 to
        /// a.b.c.255 except a.b.c.20, which is 254 addresses.
        /// </summary>
        private IEnumerable<IPAddress> GetAllAddresses(IPAddress ipInfo)
        {
            // A set, so an address covered by both the sweep and a range, or by two ranges, is
            // probed only once.
            var addresses = new HashSet<IPAddress>();
            // Expects exactly four dot-separated parts; only the first three are reused.
            string[] octets = ipInfo.ToString().Split('.');
            for (int last = 1; last <= 255; last++)
            {
                string ip = string.Format("{0}.{1}.{2}.{3}", octets[0], octets[1], octets[2], last);
                addresses.Add(IPAddress.Parse(ip));
            }
            // Removed before the extra ranges are added, so a range that includes ipInfo adds it
            // back.
            addresses.Remove(ipInfo);

            // A comma-separated list of start-end ranges; for example, "a.b.c.10-a.b.c.12" adds
            // a.b.c.10, a.b.c.11 and a.b.c.12.
            string additionalIPs = Properties.Settings.Default.AdditionalIPs;
            try
            {
                if (!string.IsNullOrEmpty(additionalIPs))
                {
                    foreach (string range in additionalIPs.Split(','))
                    {
                        string[] bounds = range.Split('-');
                        // An entry without exactly one dash is skipped with a warning, and the
                        // other entries are still read.
                        if (bounds.Length != 2)
                        {
                            Log.Warning("Invalid range format " + range);
                            continue;
                        }

                        string[] startOctets = bounds[0].Split('.');
                        string[] endOctets = bounds[1].Split('.');
                        // Only the last octet of each bound is read. The first three octets come
                        // from the start bound, so the end bound's prefix has no effect.
                        int start = int.Parse(startOctets[3]);
                        int end = int.Parse(endOctets[3]);
                        // Equal bounds add one address; a descending range is skipped.
                        if (start > end)
                        {
                            Log.Warning("Invalid range, the starting ip cannot be bigger than the ending ip");
                            continue;
                        }

                        for (int last = start; last <= end; last++)
                        {
                            // Trim removes spaces left around an entry, such as after ", ";
                            // int.Parse above already accepts them around the last octet.
                            string ip = string.Format("{0}.{1}.{2}.{3}", startOctets[0], startOctets[1], startOctets[2], last).Trim();
                            addresses.Add(IPAddress.Parse(ip));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One try covers the whole list, so a malformed octet stops all later ranges from
                // being read, while addresses already added stay in the set.
                Log.Error(ex, "There was an error while adding additional IPs");
            }
            return addresses;
        }
    }
}
