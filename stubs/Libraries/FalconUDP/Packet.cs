// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace FalconUDP
{
    /// <summary>
    /// A growable byte buffer: writes append at the end, reads advance from the start. Little-endian.
    /// </summary>
    public class Packet
    {
        private byte[] buffer;
        private int length;
        private int position;

        public Packet()
        {
            this.buffer = new byte[64];
        }

        internal Packet(byte[] bytes)
        {
            this.buffer = bytes;
            this.length = bytes.Length;
        }

        /// <summary>
        /// The remote peer a received packet came from.
        /// </summary>
        public int PeerId { get; set; }
        public int BytesWritten => this.length;
        public int BytesRemaining => this.length - this.position;

        /// <summary>
        /// Copies the written bytes of src into dst, which reads from its start with reset, else from where src is.
        /// </summary>
        public static void Clone(Packet src, Packet dst, bool reset)
        {
            dst.buffer = src.ToArray();
            dst.length = src.length;
            dst.position = reset ? 0 : src.position;
            dst.PeerId = src.PeerId;
        }

        public void WriteByte(byte value) => Grow(1)[0] = value;
        public byte ReadByte() => Take(1)[0];
        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public bool ReadBool() => ReadByte() != 0;
        public void WriteUInt16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), value);
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void WriteInt32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value);
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), value);
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void WriteUInt64(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), value);
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void WriteSingle(float value) => BinaryPrimitives.WriteSingleLittleEndian(Grow(4), value);
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public void WriteGuid(Guid value) => value.TryWriteBytes(Grow(16));
        public Guid ReadGuid() => new Guid(Take(16));
        public byte[] ReadBytes(int count) => Take(count).ToArray();

        /// <summary>
        /// Writes the bytes as they are, without a length; null writes nothing.
        /// </summary>
        public void WriteBytes(byte[] bytes)
        {
            if (bytes != null)
                bytes.CopyTo(Grow(bytes.Length));
        }

        /// <summary>
        /// Writes an IPv4 end point: 4 address bytes, then the port as a UInt16. Null is written as 0.0.0.0:0.
        /// </summary>
        public void WriteIPEndPoint(IPEndPoint endPoint)
        {
            IPAddress address = endPoint == null ? IPAddress.Any : endPoint.Address;
            byte[] bytes = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).GetAddressBytes();
            WriteBytes(bytes.Length == 4 ? bytes : new byte[4]);
            WriteUInt16(endPoint == null ? (ushort)0 : (ushort)endPoint.Port);
        }

        public IPEndPoint ReadIPEndPoint()
        {
            IPAddress address = new IPAddress(Take(4));
            return new IPEndPoint(address, ReadUInt16());
        }

        /// <summary>
        /// Writes the byte length as a UInt16, then the bytes; null is written like "".
        /// </summary>
        public void WriteStringPrefixSize(string value, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(value ?? string.Empty);
            if (bytes.Length > ushort.MaxValue)
                throw new ArgumentException("The string is too long for a UInt16 size.", "value");
            WriteUInt16((ushort)bytes.Length);
            WriteBytes(bytes);
        }

        /// <summary>
        /// Reads a string written by WriteStringPrefixSize; a length of 0 reads back as null.
        /// </summary>
        public string ReadStringPrefixedWithSize(Encoding encoding)
        {
            int size = ReadUInt16();
            return size == 0 ? null : encoding.GetString(Take(size));
        }

        internal byte[] ToArray() => this.buffer.AsSpan(0, this.length).ToArray();

        internal void Reset()
        {
            this.length = 0;
            this.position = 0;
            this.PeerId = 0;
        }

        private Span<byte> Grow(int count)
        {
            if (this.length + count > this.buffer.Length)
                Array.Resize(ref this.buffer, Math.Max(this.buffer.Length * 2, this.length + count));
            this.length += count;
            return this.buffer.AsSpan(this.length - count, count);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > this.BytesRemaining)
                throw new InvalidOperationException("Cannot read " + count + " bytes: " + this.BytesRemaining + " remain.");
            this.position += count;
            return this.buffer.AsSpan(this.position - count, count);
        }
    }
}
