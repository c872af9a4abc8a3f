// Stand-in for Lextm.SharpSnmpLib (see Data.cs): the BER encoding and decoding of SNMP data, PDUs
// and messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        internal static byte[] Encode(byte tag, params byte[][] contents)
        {
            byte[] content = contents.SelectMany(c => c).ToArray();
            var result = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                result.Add((byte)content.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                result.Add((byte)(0x80 | length.Length));
                result.AddRange(length);
            }
            result.AddRange(content);
            return result.ToArray();
        }

        internal static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));
            return Encode((byte)SnmpType.Integer32, bytes.ToArray());
        }

        internal static byte[] Octets(byte[] value)
        {
            return Encode((byte)SnmpType.OctetString, value);
        }

        internal static byte[] Data(ISnmpData data)
        {
            switch (data)
            {
                case Integer32 integer: return Integer(integer.ToInt32());
                case OctetString octets: return Octets(octets.GetRaw());
                case ObjectIdentifier oid: return Oid(oid);
                case OtherData other: return Encode(other.Tag, other.Raw);
                default: throw new ArgumentException("Unknown SNMP data " + data);
            }
        }

        private static byte[] Oid(ObjectIdentifier oid)
        {
            var bytes = new List<byte>();
            uint[] numbers = oid.Numbers;
            var arcs = new[] { numbers[0] * 40 + numbers[1] }.Concat(numbers.Skip(2));
            foreach (uint arc in arcs)
            {
                var arcBytes = new List<byte> { (byte)(arc & 0x7F) };
                for (uint rest = arc >> 7; rest > 0; rest >>= 7)
                {
                    arcBytes.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                }
                bytes.AddRange(arcBytes);
            }
            return Encode((byte)SnmpType.ObjectIdentifier, bytes.ToArray());
        }

        internal static byte[] Pdu(ISnmpPdu pdu)
        {
            SnmpType type = pdu is ReceivedPdu received ? received.Type : SnmpType.GetRequestPdu;
            int requestId = pdu is ReceivedPdu receivedPdu ? receivedPdu.RequestId : ((GetRequestPdu)pdu).RequestId;
            byte[][] bindings = pdu.Variables.Select(v => Encode((byte)SnmpType.Sequence, Oid(v.Id), Data(v.Data))).ToArray();
            // The error index is always written as zero, since the PDUs here keep none; the
            // library's PDUs carry an ErrorIndex.
            return Encode((byte)type, Integer(requestId), Integer(pdu.ErrorStatus.ToInt32()), Integer(0), Encode((byte)SnmpType.Sequence, bindings));
        }

        /// <summary>
        /// Reads one element: its tag and its content.
        /// </summary>
        internal static byte Read(Stream stream, out byte[] content)
        {
            int tag = stream.ReadByte();
            int length = stream.ReadByte();
            if (tag < 0 || length < 0)
            {
                throw new ArgumentException("Truncated SNMP data");
            }
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | stream.ReadByte();
                }
            }
            content = new byte[length];
            if (stream.Read(content, 0, length) != length)
            {
                throw new ArgumentException("Truncated SNMP data");
            }
            return (byte)tag;
        }

        /// <summary>
        /// Splits the content of a constructed element into its elements.
        /// </summary>
        internal static List<KeyValuePair<byte, byte[]>> Children(byte[] content)
        {
            var children = new List<KeyValuePair<byte, byte[]>>();
            using (var stream = new MemoryStream(content))
            {
                while (stream.Position < stream.Length)
                {
                    byte tag = Read(stream, out byte[] child);
                    children.Add(new KeyValuePair<byte, byte[]>(tag, child));
                }
            }
            return children;
        }

        internal static int ToInt(byte[] content)
        {
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (byte b in content)
            {
                value = (value << 8) | b;
            }
            return (int)value;
        }

        internal static ISnmpData ToData(byte tag, byte[] content)
        {
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32: return new Integer32(ToInt(content));
                case SnmpType.OctetString: return new OctetString(content);
                case SnmpType.ObjectIdentifier: return ToOid(content);
                // Counters, gauges, time ticks, addresses and the no-such and end-of-view markers
                // become OtherData, where the library decodes them into their own classes such as
                // Counter32, TimeTicks and NoSuchObject.
                default: return new OtherData(tag, content);
            }
        }

        private static ObjectIdentifier ToOid(byte[] content)
        {
            var numbers = new List<uint>();
            uint arc = 0;
            foreach (byte b in content)
            {
                arc = (arc << 7) | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    if (numbers.Count == 0)
                    {
                        numbers.Add(Math.Min(arc / 40, 2));
                        numbers.Add(arc - numbers[0] * 40);
                    }
                    else
                    {
                        numbers.Add(arc);
                    }
                    arc = 0;
                }
            }
            return new ObjectIdentifier(numbers.ToArray());
        }

        internal static ReceivedPdu ToPdu(byte tag, byte[] content)
        {
            var parts = Children(content);
            var variables = Children(parts[3].Value).Select(binding =>
            {
                var pair = Children(binding.Value);
                return new Variable(ToOid(pair[0].Value), ToData(pair[1].Key, pair[1].Value));
            }).ToList();
            // The error index in the third element is dropped.
            return new ReceivedPdu((SnmpType)tag, ToInt(parts[0].Value), new Integer32(ToInt(parts[1].Value)), variables);
        }
    }
}
