// Stand-in for Lextm.SharpSnmpLib (see Data.cs): SNMP v1 and v3 messages, their parsing, and
// sending a GET over UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// Declares only ToBytes; the library's ISnmpMessage also exposes the version, header, security
    /// parameters, scope and privacy, which here are reached through IHasParts.
    /// </summary>
    public interface ISnmpMessage
    {
        byte[] ToBytes();
    }

    /// <summary>
    /// A plain Exception with a message, while the library's TimeoutException derives from its
    /// OperationException and reports the timeout and the agent.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The parts of a message: a community (v1) or a header, security parameters and privacy (v3),
    /// and the scoped PDU.
    /// </summary>
    internal sealed class MessageParts
    {
        internal VersionCode Version;
        internal OctetString Community;
        internal Header Header;
        internal SecurityParameters Parameters;
        internal Scope Scope;
        internal IPrivacyProvider Privacy;

        internal byte[] ToBytes()
        {
            byte[] pdu = Ber.Pdu(this.Scope.Pdu);
            if (this.Version != VersionCode.V3)
            {
                return Ber.Encode((byte)SnmpType.Sequence, Ber.Integer((int)this.Version), Ber.Octets(this.Community.GetRaw()), pdu);
            }

            byte[] scopedPdu = Ber.Encode((byte)SnmpType.Sequence, Ber.Octets(this.Scope.ContextEngineId.GetRaw()), Ber.Octets(this.Scope.ContextName.GetRaw()), pdu);
            byte[] encrypted = this.Privacy.Encrypt(scopedPdu, this.Parameters, out byte[] salt);
            byte[] data = encrypted == null ? scopedPdu : Ber.Octets(encrypted);
            IAuthenticationProvider authentication = this.Privacy.AuthenticationProvider;
            byte[] engineId = this.Parameters.EngineId.GetRaw();
            Func<byte[], byte[]> build = digest => Ber.Encode((byte)SnmpType.Sequence,
                Ber.Integer(3),
                Ber.Encode((byte)SnmpType.Sequence, Ber.Integer(this.Header.MessageId.ToInt32()), Ber.Integer(this.Header.MaxSize.ToInt32()),
                    Ber.Octets(new[] { (byte)this.Header.SecurityLevel }), Ber.Integer(3)),
                Ber.Octets(Ber.Encode((byte)SnmpType.Sequence, Ber.Octets(engineId), Ber.Integer(this.Parameters.EngineBoots.ToInt32()),
                    Ber.Integer(this.Parameters.EngineTime.ToInt32()), Ber.Octets(this.Parameters.UserName.GetRaw()), Ber.Octets(digest), Ber.Octets(salt))),
                data);
            if ((this.Header.SecurityLevel & Levels.Authentication) == 0)
            {
                return build(new byte[0]);
            }
            // The MAC is computed over the message with zeros in its place, then put there.
            return build(authentication.ComputeHash(build(new byte[authentication.DigestLength]), engineId));
        }

        /// <summary>
        /// Reads a message; an encrypted scoped PDU is decrypted with the given privacy.
        /// </summary>
        internal static ISnmpMessage Parse(byte[] buffer, IPrivacyProvider privacy)
        {
            Ber.Read(new MemoryStream(buffer), out byte[] content);
            var parts = Ber.Children(content);
            var message = new MessageParts { Version = (VersionCode)Ber.ToInt(parts[0].Value), Privacy = privacy };
            KeyValuePair<byte, byte[]> scopedPdu;
            if (message.Version != VersionCode.V3)
            {
                message.Community = (OctetString)Ber.ToData(parts[1].Key, parts[1].Value);
                message.Scope = new Scope(OctetString.Empty, OctetString.Empty, Ber.ToPdu(parts[2].Key, parts[2].Value));
                return new ResponseMessage(message);
            }

            var header = Ber.Children(parts[1].Value);
            message.Header = new Header(new Integer32(Ber.ToInt(header[0].Value)), new Integer32(Ber.ToInt(header[1].Value)), (Levels)header[2].Value[0]);
            Ber.Read(new MemoryStream(parts[2].Value), out byte[] securityContent);
            var security = Ber.Children(securityContent).Select(p => p.Value).ToList();
            message.Parameters = new SecurityParameters(new OctetString(security[0]), new Integer32(Ber.ToInt(security[1])), new Integer32(Ber.ToInt(security[2])),
                new OctetString(security[3]), new OctetString(security[4]), new OctetString(security[5]));
            scopedPdu = parts[3];
            if (scopedPdu.Key == (byte)SnmpType.OctetString)
            {
                if (privacy == null)
                {
                    throw new ArgumentException("The message is encrypted for an unknown user");
                }
                byte tag = Ber.Read(new MemoryStream(privacy.Decrypt(scopedPdu.Value, message.Parameters)), out byte[] decrypted);
                scopedPdu = new KeyValuePair<byte, byte[]>(tag, decrypted);
            }
            var scope = Ber.Children(scopedPdu.Value);
            ReceivedPdu pdu = Ber.ToPdu(scope[2].Key, scope[2].Value);
            message.Scope = new Scope(new OctetString(scope[0].Value), new OctetString(scope[1].Value), pdu);
            return pdu.Type == SnmpType.ReportPdu
                ? new ReportMessage(message.Version, message.Header, message.Parameters, message.Scope, privacy, null)
                : (ISnmpMessage)new ResponseMessage(message);
        }
    }

    internal interface IHasParts
    {
        MessageParts Parts { get; }
    }

    public sealed class GetRequestMessage : ISnmpMessage, IHasParts
    {
        private readonly MessageParts parts;

        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            this.parts = new MessageParts
            {
                Version = version,
                Community = community,
                Scope = new Scope(OctetString.Empty, OctetString.Empty, new GetRequestPdu(requestId, variables))
            };
        }

        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables,
            IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : this(version, messageId, requestId, userName, OctetString.Empty, variables, privacy, maxMessageSize, report)
        {
        }

        /// <summary>
        /// A v3 GET to the engine that sent the report, with its engine id, boots and time.
        /// </summary>
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        {
            MessageParts reportParts = ((IHasParts)report).Parts;
            Levels level = Levels.Reportable
                | (privacy.AuthenticationProvider.DigestLength > 0 ? Levels.Authentication : Levels.None)
                | (privacy is DefaultPrivacyProvider ? Levels.None : Levels.Privacy);
            this.parts = new MessageParts
            {
                Version = version,
                Header = new Header(new Integer32(messageId), new Integer32(maxMessageSize), level),
                Parameters = new SecurityParameters(reportParts.Parameters.EngineId, reportParts.Parameters.EngineBoots,
                    reportParts.Parameters.EngineTime, userName, OctetString.Empty, OctetString.Empty),
                Scope = new Scope(reportParts.Scope.ContextEngineId, contextName, new GetRequestPdu(requestId, variables)),
                Privacy = privacy
            };
        }

        MessageParts IHasParts.Parts => this.parts;

        public byte[] ToBytes()
        {
            return this.parts.ToBytes();
        }
    }

    public sealed class ReportMessage : ISnmpMessage, IHasParts
    {
        private readonly MessageParts parts;

        public ReportMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, byte[] length)
        {
            this.parts = new MessageParts { Version = version, Header = header, Parameters = parameters, Scope = scope, Privacy = privacy };
        }

        MessageParts IHasParts.Parts => this.parts;

        public byte[] ToBytes()
        {
            return this.parts.ToBytes();
        }
    }

    internal sealed class ResponseMessage : ISnmpMessage, IHasParts
    {
        private readonly MessageParts parts;

        internal ResponseMessage(MessageParts parts)
        {
            this.parts = parts;
        }

        MessageParts IHasParts.Parts => this.parts;

        public byte[] ToBytes()
        {
            return this.parts.ToBytes();
        }
    }

    public static class MessageFactory
    {
        /// <summary>
        /// Reads the message of a datagram; the registry knows no user, so it must be unencrypted.
        /// </summary>
        public static IList<ISnmpMessage> ParseMessages(byte[] buffer, UserRegistry registry)
        {
            return new List<ISnmpMessage> { MessageParts.Parse(buffer, null) };
        }
    }

    public static class SnmpMessageExtension
    {
        public static ISnmpPdu Pdu(this ISnmpMessage message)
        {
            return ((IHasParts)message).Parts.Scope.Pdu;
        }

        public static SnmpType TypeCode(this ISnmpMessage message)
        {
            return message.Pdu() is ReceivedPdu received ? received.Type : SnmpType.GetRequestPdu;
        }

        /// <summary>
        /// The v3 message id; a v1 message has none, so its request id stands for it.
        /// </summary>
        public static int MessageId(this ISnmpMessage message)
        {
            MessageParts parts = ((IHasParts)message).Parts;
            if (parts.Header != null)
            {
                return parts.Header.MessageId.ToInt32();
            }
            return message.Pdu() is ReceivedPdu received ? received.RequestId : ((GetRequestPdu)message.Pdu()).RequestId;
        }

        public static Socket GetSocket(this EndPoint endpoint)
        {
            return new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        }

        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver, Socket socket)
        {
            byte[] bytes = request.ToBytes();
            socket.SendTo(bytes, receiver);
            if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
            {
                throw new TimeoutException("No response from " + receiver + " within " + timeout + " ms");
            }
            var buffer = new byte[65536];
            int count = socket.Receive(buffer);
            // No check is made that the answer's message id matches the request's, whereas the
            // library throws on a mismatch.
            return MessageParts.Parse(buffer.Take(count).ToArray(), ((IHasParts)request).Parts.Privacy);
        }

        public static async Task<ISnmpMessage> GetResponseAsync(this ISnmpMessage request, IPEndPoint receiver, Socket socket)
        {
            byte[] bytes = request.ToBytes();
            socket.SendTo(bytes, receiver);
            var buffer = new byte[65536];
            // Completed from the receive's callback, so no thread waits while no answer comes.
            var received = new TaskCompletionSource<int>();
            socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, result =>
            {
                try
                {
                    received.TrySetResult(socket.EndReceive(result));
                }
                catch (Exception e)
                {
                    received.TrySetException(e);
                }
            }, null);
            int count = await received.Task.ConfigureAwait(false);
            // As in GetResponse, the answer's id is not compared with the request's.
            return MessageParts.Parse(buffer.Take(count).ToArray(), ((IHasParts)request).Parts.Privacy);
        }
    }

    public static class Messenger
    {
        private static readonly string[] ErrorNames = { "NoError", "TooBig", "NoSuchName", "BadValue", "ReadOnly", "GenError" };

        private static int messageCounter = Environment.TickCount & 0xFFFF;

        private static int requestCounter = Environment.TickCount & 0xFFFF;

        public static int NextMessageId => Interlocked.Increment(ref messageCounter);

        public static int NextRequestId => Interlocked.Increment(ref requestCounter);

        public static int MaxMessageSize => 65507;

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            using (Socket socket = endpoint.GetSocket())
            {
                // A V3 version is passed on here, where the library's Get throws
                // NotSupportedException for it.
                return Variables(new GetRequestMessage(NextRequestId, version, community, variables).GetResponse(timeout, endpoint, socket));
            }
        }

        public static async Task<IList<Variable>> GetAsync(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables)
        {
            using (Socket socket = endpoint.GetSocket())
            {
                return Variables(await new GetRequestMessage(NextRequestId, version, community, variables).GetResponseAsync(endpoint, socket).ConfigureAwait(false));
            }
        }

        private static IList<Variable> Variables(ISnmpMessage response)
        {
            int status = response.Pdu().ErrorStatus.ToInt32();
            if (status != 0)
            {
                // A plain Exception here, where the library throws its ErrorException carrying the
                // agent's address and the response.
                throw new Exception("Error in response: " + (status < ErrorNames.Length ? ErrorNames[status] : status.ToString()));
            }
            return response.Pdu().Variables;
        }
    }
}
