// Stand-in for Lextm.SharpSnmpLib, which no registry here serves: the SNMP data types, variables
// and PDUs that WebInstaller's SNMP v1 and v3 discovery use, with their BER encoding (Ber.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// No V2 here; the library's VersionCode also has V2, with value 1.
    /// </summary>
    public enum VersionCode
    {
        V1 = 0,
        V3 = 3
    }

    /// <summary>
    /// BER tags of the data types and PDUs.
    /// </summary>
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        GetRequestPdu = 0xA0,
        ResponsePdu = 0xA2,
        ReportPdu = 0xA8
    }

    [Flags]
    public enum Levels
    {
        None = 0,
        Authentication = 1,
        Privacy = 2,
        Reportable = 4
    }

    /// <summary>
    /// A value in a variable binding.
    /// </summary>
    public interface ISnmpData
    {
    }

    public sealed class Integer32 : ISnmpData
    {
        public static readonly Integer32 Zero = new Integer32(0);

        private readonly int value;

        public Integer32(int value)
        {
            this.value = value;
        }

        public int ToInt32()
        {
            return this.value;
        }

        public override string ToString()
        {
            return this.value.ToString();
        }
    }

    public sealed class OctetString : ISnmpData
    {
        public static readonly OctetString Empty = new OctetString(new byte[0]);

        /// <summary>
        /// Internal in this stub, where the library's byte-array constructor of OctetString is
        /// public.
        /// </summary>
        internal OctetString(byte[] raw)
        {
            this.raw = raw;
        }

        public OctetString(string content) : this(Encoding.UTF8.GetBytes(content))
        {
        }

        private readonly byte[] raw;

        public byte[] GetRaw()
        {
            return this.raw;
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(this.raw);
        }
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        public ObjectIdentifier(uint[] numbers)
        {
            this.Numbers = numbers;
        }

        internal uint[] Numbers { get; }

        public override string ToString()
        {
            return string.Join(".", this.Numbers);
        }
    }

    /// <summary>
    /// The value of a requested variable, and the values an agent answers that the other classes
    /// do not stand for (counters, addresses, NoSuchObject...).
    /// </summary>
    internal sealed class OtherData : ISnmpData
    {
        internal OtherData(byte tag, byte[] raw)
        {
            this.Tag = tag;
            this.Raw = raw;
        }

        internal byte Tag { get; }

        internal byte[] Raw { get; }

        public override string ToString()
        {
            switch (this.Tag)
            {
                case 0x05: return "Null";
                case 0x80: return "NoSuchObject";
                case 0x81: return "NoSuchInstance";
                case 0x82: return "EndOfMibView";
                case 0x40: return string.Join(".", this.Raw);
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x46: return this.Raw.Aggregate(0UL, (total, b) => (total << 8) | b).ToString();
                default: return BitConverter.ToString(this.Raw);
            }
        }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new OtherData(0x05, new byte[0]))
        {
        }

        internal Variable(ObjectIdentifier id, ISnmpData data)
        {
            this.Id = id;
            this.Data = data;
        }

        /// <summary>
        /// Internal here, while the library's Variable exposes its Id publicly.
        /// </summary>
        internal ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }

    /// <summary>
    /// Declares neither RequestId nor ErrorIndex, both of which the library's ISnmpPdu has.
    /// </summary>
    public interface ISnmpPdu
    {
        Integer32 ErrorStatus { get; }

        IList<Variable> Variables { get; }
    }

    public sealed class GetRequestPdu : ISnmpPdu
    {
        public GetRequestPdu(int requestId, IList<Variable> variables)
        {
            this.RequestId = requestId;
            this.Variables = variables;
        }

        internal int RequestId { get; }

        public Integer32 ErrorStatus => Integer32.Zero;

        public IList<Variable> Variables { get; }
    }

    /// <summary>
    /// A PDU read from an agent's message.
    /// </summary>
    internal sealed class ReceivedPdu : ISnmpPdu
    {
        internal ReceivedPdu(SnmpType type, int requestId, Integer32 errorStatus, IList<Variable> variables)
        {
            this.Type = type;
            this.RequestId = requestId;
            this.ErrorStatus = errorStatus;
            this.Variables = variables;
        }

        internal SnmpType Type { get; }

        internal int RequestId { get; }

        public Integer32 ErrorStatus { get; }

        public IList<Variable> Variables { get; }
    }

    public sealed class Header
    {
        public Header(Integer32 messageId, Integer32 maxSize, Levels securityLevel)
        {
            this.MessageId = messageId;
            this.MaxSize = maxSize;
            this.SecurityLevel = securityLevel;
        }

        internal Integer32 MessageId { get; }

        internal Integer32 MaxSize { get; }

        internal Levels SecurityLevel { get; }
    }

    public sealed class Scope
    {
        public Scope(OctetString contextEngineId, OctetString contextName, ISnmpPdu pdu)
        {
            this.ContextEngineId = contextEngineId;
            this.ContextName = contextName;
            this.Pdu = pdu;
        }

        internal OctetString ContextEngineId { get; }

        internal OctetString ContextName { get; }

        internal ISnmpPdu Pdu { get; }
    }
}
