using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Writes game data into a packet borrowed from the session's transport. The first write
    /// puts the 5-byte header in front: the GameData type byte, then the UInt16 ids "to" and
    /// "from", which WriteGamerIdToAndFrom fills in when the data is sent.
    /// </summary>
    public class PacketWriter
    {
        private const int HeaderSize = 5;

        // Bumped when the transport stops, so every writer borrows from the new one.
        private static int transportGeneration;

        private Packet packet;
        private int packetGeneration;

        public PacketWriter()
        {
        }

        internal Packet Packet
        {
            get
            {
                if (packet == null || packetGeneration != transportGeneration)
                    Init();
                return packet;
            }
        }

        internal void Init()
        {
            packet = NetworkSession.FalconPeer.BorrowPacketFromPool();
            packetGeneration = transportGeneration;
        }

        internal static void ReInitOnNextUse()
        {
            transportGeneration++;
        }

        private Packet PacketWithHeader()
        {
            Packet p = Packet;
            if (p.BytesWritten == 0)
            {
                p.WriteByte((byte)NetworkPacketType.GameData);
                p.WriteUInt16(0);
                p.WriteUInt16(0);
            }
            return p;
        }

        public void WriteByte(byte value)
        {
            PacketWithHeader().WriteByte(value);
        }

        public void WriteUInt16(ushort value)
        {
            PacketWithHeader().WriteUInt16(value);
        }

        public void WriteUInt32(uint value)
        {
            PacketWithHeader().WriteUInt32(value);
        }

        public void WriteSingle(float value)
        {
            PacketWithHeader().WriteSingle(value);
        }

        /// <summary>
        /// Replaces the packet with one whose header carries the given ids, followed by the same
        /// data.
        /// </summary>
        internal void WriteGamerIdToAndFrom(ushort to, ushort from)
        {
            Packet written = Packet;
            written.ReadBytes(HeaderSize);

            packet = NetworkSession.FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)NetworkPacketType.GameData);
            packet.WriteUInt16(to);
            packet.WriteUInt16(from);
            packet.WriteBytes(written.ReadBytes(written.BytesRemaining));

            NetworkSession.FalconPeer.ReturnPacketToPool(written);
        }
    }
}
