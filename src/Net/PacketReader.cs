using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Reads the game data of a packet handed over by LocalNetworkGamer.ReceiveData.
    /// </summary>
    public class PacketReader
    {
        public PacketReader()
        {
        }

        internal Packet Packet { get; set; }

        public byte ReadByte()
        {
            return Packet.ReadByte();
        }

        public ushort ReadUInt16()
        {
            return Packet.ReadUInt16();
        }

        public uint ReadUInt32()
        {
            return Packet.ReadUInt32();
        }

        public float ReadSingle()
        {
            return Packet.ReadSingle();
        }
    }
}
