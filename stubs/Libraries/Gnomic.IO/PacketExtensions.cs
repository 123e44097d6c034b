// Stand-in for the outside Gnomic.IO library: a small working replacement written from this project's callers.
using FalconUDP;

namespace Gnomic.IO
{
    public static class PacketExtensions
    {
        /// <summary>
        /// Writes 7 bits a byte, lowest first; the high bit says more bytes follow.
        /// </summary>
        public static void WriteVariableLengthInt32(this Packet packet, int value)
        {
            uint rest = (uint)value;
            while (rest >= 0x80)
            {
                packet.WriteByte((byte)(rest | 0x80));
                rest >>= 7;
            }
            packet.WriteByte((byte)rest);
        }

        public static int ReadVariableLengthInt32(this Packet packet)
        {
            uint value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = packet.ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return (int)value;
            }
            throw new System.InvalidOperationException("Variable length Int32 is longer than 5 bytes.");
        }
    }
}
