/*
 * Holds one session member's identity and flags and moves them across the wire. WriteToPacket lays
 * a gamer out in a packet, and ReadFromPacket rebuilds it on the receiving side as a remote gamer
 * with no Machine set. Setting IsReady on a local gamer also sends the change through its session.
 */
using System;
using System.Text;

using FalconUDP;

using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// A gamer taking part in a network session, on this machine or on another.
    /// </summary>
    public class NetworkGamer : Gamer
    {
        private bool isReady;

        internal NetworkGamer(NetworkSession session, int id, string gamertag, bool isHost, bool isLocal, byte[] gamerData)
        {
            Session = session;
            Id = id;
            Gamertag = gamertag;
            DisplayName = gamertag;
            IsHost = isHost;
            IsLocal = isLocal;
            // Guest status comes from the gamertag here; ReadFromPacket then replaces it with the
            // sender's IsGuest flag.
            IsGuest = Guide.GetIsGuestGamertag(gamertag);
            GamerData = gamerData;
        }

        public NetworkSession Session { get; private set; }

        public int Id { get; private set; }

        public bool IsHost { get; private set; }

        public bool IsLocal { get; private set; }

        public bool IsGuest { get; private set; }

        public bool IsHidden { get; internal set; }

        public bool HasLeftSession { get; internal set; }

        public byte[] GamerData { get; private set; }

        public NetworkMachine Machine { get; internal set; }

        internal int FalconPeerId
        {
            // Reads through Machine, which neither the constructor nor ReadFromPacket sets, so
            // Machine must be assigned before this is used.
            get { return Machine.FalconPeerId; }
        }

        /// <summary>
        /// Setting it on a local gamer tells every remote machine.
        /// </summary>
        public bool IsReady
        {
            get { return isReady; }
            set
            {
                isReady = value;
                // Only local gamers notify; setting it on a remote gamer changes this copy alone.
                if (IsLocal)
                    Session.SendNotifyIsReady(this);
            }
        }

        /// <summary>
        /// The layout is: UInt16 id, size-prefixed UTF-8 gamertag, one byte of NetworkGamerFlags,
        /// UInt16 data length, data bytes. ReadFromPacket reads in this same order.
        /// </summary>
        internal void WriteToPacket(Packet packet)
        {
            NetworkGamerFlags flags = NetworkGamerFlags.None;
            if (IsGuest) flags |= NetworkGamerFlags.IsGuest;
            if (IsHost) flags |= NetworkGamerFlags.IsHost;
            if (IsReady) flags |= NetworkGamerFlags.IsReady;
            if (IsHidden) flags |= NetworkGamerFlags.IsHidden;

            // Id and the data length are written as UInt16, so both must lie in 0..65535 to read
            // back the same.
            packet.WriteUInt16((UInt16)Id);
            packet.WriteStringPrefixSize(Gamertag, Encoding.UTF8);
            packet.WriteByte((Byte)flags);
            // A null GamerData goes out as length 0, and ReadFromPacket turns length 0 back into
            // null, so an empty array also comes back as null.
            if (GamerData == null)
                packet.WriteUInt16(0);
            else
            {
                packet.WriteUInt16((UInt16)GamerData.Length);
                packet.WriteBytes(GamerData);
            }
        }

        internal static NetworkGamer ReadFromPacket(Packet packet, NetworkSession session)
        {
            int id = packet.ReadUInt16();
            string gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            NetworkGamerFlags flags = (NetworkGamerFlags)packet.ReadByte();
            int size = packet.ReadUInt16();
            byte[] gamerData = size > 0 ? packet.ReadBytes(size) : null;

            // Gamers read from a packet are never local. For example, a host gamer marked ready
            // with no data comes back with IsHost and IsReady true and GamerData null.
            NetworkGamer gamer = new NetworkGamer(session, id, gamertag, (flags & NetworkGamerFlags.IsHost) != 0, false, gamerData);
            gamer.IsGuest = (flags & NetworkGamerFlags.IsGuest) != 0;
            gamer.isReady = (flags & NetworkGamerFlags.IsReady) != 0;
            gamer.IsHidden = (flags & NetworkGamerFlags.IsHidden) != 0;
            return gamer;
        }
    }
}
