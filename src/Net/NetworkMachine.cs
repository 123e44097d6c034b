/*
 * Represents one peer in a network session: its id, IP endpoints, FalconUDP peer id and the gamers
 * it hosts. Local machines take their endpoints from the shared FalconPeer and use peer id -1.
 * Remote machines are rebuilt from packets in the same field order that WriteToPacket emits, and
 * each of their gamers is linked back to the machine. Only the session host may drop a remote
 * machine.
 */
using System;
using System.Collections.Generic;
using System.Net;

using FalconUDP;

using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkMachine
    {
        /// <summary>
        /// Stays -1 for the local machine and for machines read through the elapsed-time overload;
        /// otherwise it is the FalconUDP peer id passed in.
        /// </summary>
        internal int FalconPeerId { get; set; }
        internal NetworkSession Session { get; private set; }
        internal int Id { get; private set; }
        internal List<IPEndPoint> IPEndPoints { get; private set; }
        private bool isLocal = false;
        internal TimeSpan RoundTripTime;
        /// <summary>
        /// Session elapsed time recorded when a machine is read during a pending join; it is set
        /// only by the elapsed-time ReadFromPacket overload.
        /// </summary>
        internal TimeSpan EllapsedAtStartPendingFalconJoin { get; private set; }
        internal bool IsNotResponding;
        public GamerCollection<NetworkGamer> Gamers { get; internal set; }

        /// <summary>
        /// Private constructor, so instances come only from the local or remote factory methods.
        /// </summary>
        private NetworkMachine(NetworkSession session, int id)
        {
            Id = id;
            Session = session;
        }

        /// <summary>
        /// The supplied gamer list is wrapped in a new collection.
        /// </summary>
        internal static NetworkMachine CreateRemoteNetworkMachine(NetworkSession session, int id, int falconPeerId, List<IPEndPoint> ips, List<NetworkGamer> remoteGamers)
        {
            NetworkMachine machine = new NetworkMachine(session, id);
            machine.IPEndPoints = ips;
            machine.isLocal = false;
            machine.FalconPeerId = falconPeerId;

            // Setup gamers
            machine.Gamers = new GamerCollection<NetworkGamer>(remoteGamers);
            // Sets each gamer's back-reference, so a gamer can reach its owning machine and,
            // through it, the session.
            foreach (NetworkGamer gamer in machine.Gamers)
                gamer.Machine = machine;

            return machine;
        }

        /// <summary>
        /// Starts with an empty gamer collection; callers add local gamers later.
        /// </summary>
        internal static NetworkMachine CreateLocalNetworkMachine(NetworkSession session, int id)
        {
            NetworkMachine machine = new NetworkMachine(session, id);
            machine.IPEndPoints = NetworkSession.FalconPeer.GetLocalIPEndPoints();
            machine.isLocal = true;
            machine.FalconPeerId = -1;
            // Setup gamers
            machine.Gamers = new GamerCollection<NetworkGamer>();

            return machine;
        }

        public void RemoveFromSession()
        {
            // A local machine is rejected before the host check, so a host calling this on itself
            // gets the local-machine error.
            if (isLocal)
                throw new InvalidOperationException("This local NetworkMachine cannot be removed from the session.");

            if (!Session.IsHost)
                throw new InvalidOperationException("This method can only be called by the session host.");

            // The drop is sent to the other peers first, then the machine is removed from this
            // session's own state.
            Session.SendDropMachine(Id);
            Session.DropMachine(Id);
        }

        /// <summary>
        /// Wire layout example: id 3 with two endpoints and one gamer is written as UInt16 3, byte
        /// 2, two endpoints, byte 1, then that gamer's data.
        /// </summary>
        internal void WriteToPacket(Packet packet)
        {
            // Ids and counts are narrowed to UInt16 and Byte, and ReadFromPacket reads them back
            // at these same widths.
            packet.WriteUInt16((UInt16)Id);

            // IP end points //
            packet.WriteByte((Byte)IPEndPoints.Count);
            foreach (IPEndPoint endPoint in IPEndPoints)
                packet.WriteIPEndPoint(endPoint);

            // Gamers //
            packet.WriteByte((Byte)Gamers.Count);
            foreach (NetworkGamer gamer in Gamers)
                gamer.WriteToPacket(packet);
        }

        /// <summary>
        /// Used for a pending join: the peer id is not known yet, so -1 is passed and the join
        /// start time is kept instead.
        /// </summary>
        internal static NetworkMachine ReadFromPacket(Packet packet, NetworkSession session, TimeSpan ellapsedAtStartJoin)
        {
            NetworkMachine machine = ReadFromPacket(packet, session, -1);
            machine.EllapsedAtStartPendingFalconJoin = ellapsedAtStartJoin;

            return machine;
        }

        /// <summary>
        /// Reads the exact field order that WriteToPacket writes; any change to one must be made to
        /// the other.
        /// </summary>
        internal static NetworkMachine ReadFromPacket(Packet packet, NetworkSession session, Int32 falconPeerId)
        {
            Int32 id = packet.ReadUInt16();

            // IP End Points //
            Int32 endPointsCount = packet.ReadByte();
            List<IPEndPoint> endPoints = new List<IPEndPoint>(endPointsCount);
            for (int i = 0; i < endPointsCount; ++i)
                endPoints.Add(packet.ReadIPEndPoint());

            // Remote gamers //
            Int32 gamersCount = packet.ReadByte();
            List<NetworkGamer> gamers = new List<NetworkGamer>();
            for (int i = 0; i < gamersCount; ++i)
                gamers.Add(NetworkGamer.ReadFromPacket(packet, session));

            // The gamers are parsed before the machine exists; CreateRemoteNetworkMachine then
            // assigns their Machine.
            return CreateRemoteNetworkMachine(session, id, falconPeerId, endPoints, gamers);
        }
    }
}
