// Stand-in for the welder maker's LEAL device library: the small request/response protocol of our own that the
// LEAL replacement's connections and the welding-system stand-in (stubs/WeldingSystem) speak over TCP.
// A frame is a 4-byte little-endian length followed by that many bytes.
// Request body:  op (1 byte), object id (int32), attribute/action/firmware-type id (uint32), payload.
// Reply body:    status (1 byte: 0 ok, 1 error), payload; an error payload is error (int32), ALID (int32).
// Typed values:  type code (1 byte) then the value (little-endian numbers, UTF-8 strings and byte arrays with an int32 length).
using System;
using System.IO;
using System.Text;

namespace LEAL.Support
{
    /// <summary>Operations of the wire protocol.</summary>
    public enum WireOp : byte
    {
        SearchObjects = 1, SearchForObject, Read, Write, Exists, ReadType, ReadEE, Action, ReadMemory,
        FileOpen, FileData, FileClose, SaveFlash, Reset, ResetSystem, BootstrapBurst, GetRegion
    }

    /// <summary>Type codes of attribute values on the wire.</summary>
    public enum WireType : byte
    {
        Byte = 1, Bool, UShort, UInt, String, Bytes
    }

    /// <summary>Frame and value encoding shared by client and device.</summary>
    public static class ArcLinkWire
    {
        /// <summary>Largest frame either side accepts.</summary>
        public const int MaxFrame = 1 << 20;

        /// <summary>ALID of a NotFound error for an attribute (or action) the object does not hold.</summary>
        public const int AlidAttributeNotFound = 1;

        /// <summary>ALID of a NotFound error for an object that is not on the bus.</summary>
        public const int AlidObjectNotFound = 4;

        /// <summary>Writes one frame.</summary>
        public static void WriteFrame(Stream s, byte[] body)
        {
            var len = BitConverter.GetBytes(body.Length);
            var buf = new byte[4 + body.Length];
            Buffer.BlockCopy(len, 0, buf, 0, 4);
            Buffer.BlockCopy(body, 0, buf, 4, body.Length);
            s.Write(buf, 0, buf.Length);
            s.Flush();
        }

        /// <summary>Reads one frame; null at the end of the stream.</summary>
        public static byte[] ReadFrame(Stream s)
        {
            var head = ReadExactly(s, 4);
            if (head == null)
            {
                return null;
            }
            int len = BitConverter.ToInt32(head, 0);
            if (len < 0 || len > MaxFrame)
            {
                throw new IOException("Bad frame length " + len);
            }
            return ReadExactly(s, len) ?? throw new IOException("Connection closed inside a frame");
        }

        private static byte[] ReadExactly(Stream s, int n)
        {
            var buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0)
                {
                    return null;
                }
                got += r;
            }
            return buf;
        }

        /// <summary>Builds a request body.</summary>
        public static byte[] Request(WireOp op, int obj, uint id, Action<BinaryWriter> payload = null)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write((byte)op);
                w.Write(obj);
                w.Write(id);
                payload?.Invoke(w);
            }
            return ms.ToArray();
        }

        /// <summary>Builds an ok reply body.</summary>
        public static byte[] Ok(Action<BinaryWriter> payload = null)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write((byte)0);
                payload?.Invoke(w);
            }
            return ms.ToArray();
        }

        /// <summary>Builds an error reply body.</summary>
        public static byte[] Error(int error, int alid)
        {
            var b = Ok(w => { w.Write(error); w.Write(alid); });
            b[0] = 1;
            return b;
        }

        /// <summary>Writes a typed value.</summary>
        public static void WriteValue(BinaryWriter w, WireType type, object value)
        {
            w.Write((byte)type);
            switch (type)
            {
                case WireType.Byte: w.Write(Convert.ToByte(value)); break;
                case WireType.Bool: w.Write(Convert.ToBoolean(value)); break;
                case WireType.UShort: w.Write(Convert.ToUInt16(value)); break;
                case WireType.UInt: w.Write(Convert.ToUInt32(value)); break;
                case WireType.String: WriteBytes(w, Encoding.UTF8.GetBytes((string)value ?? string.Empty)); break;
                default: WriteBytes(w, (byte[])value ?? Array.Empty<byte>()); break;
            }
        }

        /// <summary>Reads a typed value.</summary>
        public static object ReadValue(BinaryReader r, out WireType type)
        {
            type = (WireType)r.ReadByte();
            switch (type)
            {
                case WireType.Byte: return r.ReadByte();
                case WireType.Bool: return r.ReadBoolean();
                case WireType.UShort: return r.ReadUInt16();
                case WireType.UInt: return r.ReadUInt32();
                case WireType.String: return Encoding.UTF8.GetString(ReadBytes(r));
                case WireType.Bytes: return ReadBytes(r);
                default: throw new InvalidDataException("Unknown value type " + (byte)type);
            }
        }

        /// <summary>Writes a length-prefixed byte array.</summary>
        public static void WriteBytes(BinaryWriter w, byte[] b)
        {
            w.Write(b.Length);
            w.Write(b);
        }

        /// <summary>Reads a length-prefixed byte array.</summary>
        public static byte[] ReadBytes(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > MaxFrame)
            {
                throw new InvalidDataException("Bad array length " + n);
            }
            return r.ReadBytes(n);
        }
    }
}
