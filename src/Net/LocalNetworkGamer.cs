using System;
using System.Collections.Generic;
using FalconUDP;


namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// This type exposes information about a locally logged in gamer that is participating 
    /// in a NetworkSession. 
    /// </summary>
    public sealed class LocalNetworkGamer : NetworkGamer
    {
        /// <summary>
        /// Packets queued for this gamer together with their senders, handed out in arrival order
        /// by ReceiveData. A packet stays in the queue until ReceiveData passes it to a reader.
        /// </summary>
        private Queue <KeyValuePair<Packet, NetworkGamer>> receivedPackets;

        // Queue of packets from remote gamers.

        /// <summary>
        /// Gets a Boolean indicating whether network data is available to be read in.
        /// Use this property to determine whether to call ReceiveData.
        /// </summary>
        public bool IsDataAvailable
        {
            get { return (receivedPackets.Count > 0); }
        }

        /// <summary>
        /// Get the signed in gamer associated with this LocalNetworkGamer
        /// </summary>
        public Microsoft.Xna.Framework.GamerServices.SignedInGamer SignedInGamer { get; private set; }

        internal LocalNetworkGamer(NetworkSession session, Microsoft.Xna.Framework.GamerServices.SignedInGamer signedInGamer,
            int id, bool isHost) : base(session, id, signedInGamer.Gamertag, isHost, true, signedInGamer.GamerData)
        {
            this.SignedInGamer = signedInGamer;
            // Starts empty, so IsDataAvailable is false until a packet is added.
            receivedPackets = new Queue<KeyValuePair<Packet,NetworkGamer>>();
        }

        /// <summary>
        /// Maps the XNA delivery options onto FalconUDP flags. Chat is sent reliably,
        /// ReliableInOrder sets both flags, and None or any unknown value is sent with no
        /// guarantee.
        /// </summary>
        private static SendOptions GetSendOptionsFromSendDataOptions(SendDataOptions opts)
        {
            switch(opts)
            {
                case SendDataOptions.InOrder:
                    return SendOptions.InOrder;
                case SendDataOptions.Chat:
                case SendDataOptions.Reliable:
                    return SendOptions.Reliable;
                case SendDataOptions.ReliableInOrder:
                    return (SendOptions.Reliable | SendOptions.InOrder);
                default://also gonna catch none:
                    return SendOptions.None;
            }
           
        }

        /// <summary>
        /// Used for packets from remote senders. Their header has already been read past, so what
        /// is left to read is the payload.
        /// </summary>
        internal void AddReceivedPacket(Packet packet, NetworkGamer sender)
        {
            receivedPackets.Enqueue(new KeyValuePair<Packet, NetworkGamer>(packet, sender));
        }


        // only netsession uses this method, when handling send to all to self and writes the local packet to
        // our local queue
        internal void AddLocalPacket(Packet packet, LocalNetworkGamer sender)
        {
            // A locally cloned packet still starts with the type byte and the to and from ids, so
            // these five bytes are read past. This leaves the read position at the payload, the
            // same as for a remote packet.
            packet.ReadByte(); // 1. PacketType
            packet.ReadUInt16(); // 2. ToId
            packet.ReadUInt16(); // 3. FromId

            receivedPackets.Enqueue(new KeyValuePair<Packet, NetworkGamer>(packet, sender));
        }

        /// <summary>
        /// Reads packet data into the specified PacketReader. 
        /// Use the IsDataAvailable property to determine if data is available to be read.
        /// </summary>
        /// <param name="data">Contains the packet data copied from the network buffer.</param>
        /// <param name="sender">The sender of the packet data.</param>
        /// <returns>Number of bytes received in the packet.</returns>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            //here bytes in packet are everything after the ToID and FromID,
            // they are removed in NetworkSesion inside HandleReceivedGameData(packet)

            if(receivedPackets.Count == 0)
            {
                sender = null;
                return 0;
            }
            else
            {
                // Packets come out in the order they were added, whatever the sender.
                KeyValuePair<Packet, NetworkGamer> received = receivedPackets.Dequeue();


                // The packet the reader held before goes back to the pool before the reader takes
                // the new one. A caller must not keep using the earlier packet after this call.
                if(data.Packet != null)
                {
                    NetworkSession.FalconPeer.ReturnPacketToPool(data.Packet);
                }
                data.Packet = received.Key;
                sender = received.Value;
                // The returned count is the payload left unread, and does not include the header.
                return data.Packet.BytesRemaining;
            }
        }

        /// <summary>
        /// Sends a packet to remote NetworkGamers of the same session with the specified SendDataOptions.
        /// </summary>
        /// <param name="data">Contains the packet data to be sent to everyone in the session.</param>
        /// <param name="options">Controls the delivery options for this packet.</param>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            // An empty writer is not sent and is not reset, so nothing is added to its packet.
            if (data.Packet.BytesWritten == 0) //don't send empty packets.
            {
                return;
            }

            //add the recipientGamerId and FromGamerId
            data.WriteGamerIdToAndFrom(ushort.MaxValue, (ushort)Id);

            // With no remote gamers nothing is sent. The packet is still returned to the pool and
            // the writer is still reset.
            if (this.Session.RemoteGamers.Count > 0)
            {
                foreach (NetworkMachine machine in this.Session.RemoteMachines)
                {

                    // The same packet object is queued to every remote machine. The recipient id
                    // ushort.MaxValue marks the packet for all gamers.
                    NetworkSession.FalconPeer.EnqueueSendTo(machine.FalconPeerId, GetSendOptionsFromSendDataOptions(options), data.Packet);
                }
            }
            // The pool gets the packet back after it has been queued, and Init then gives the
            // writer a fresh one. The writer's old packet must not be used after this call.
            NetworkSession.FalconPeer.ReturnPacketToPool(data.Packet); // return ourself.
            data.Init();
        }

        /// <summary>
        /// Sends a packet to the remote NetworkGamer with the specified SendDataOptions.
        /// </summary>
        /// <param name="data">Contains the packet data to be sent to the recipient.</param>
        /// <param name="options">Controls the delivery options for this packet.</param>
        /// <param name="recipient">Specifies the NetworkGamer that should receive the packet.</param>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            if (data.Packet.BytesWritten == 0) //don't send empty packets.
            {
                return;
            }
            if (recipient == null)
            {
                // The null check comes after the empty-packet check, so an empty writer with a
                // null recipient returns without throwing.
                throw new ArgumentNullException("recpient");
            }

            // check that the recipient is in the current session.
            if (!Session.AllGamers.Contains(recipient))
            {
                // A recipient outside the session is skipped without an error, and the writer is
                // left unchanged.
                return;
            }

            if (recipient.IsLocal)
            {
                //we need to clone it as would be inccorect to share the ref to packet between
                // to gamers, plus there is another segment in the packet (the recipientGamerID and fromGamerID
                // that is not required for local gamers)
                Packet localPacket = NetworkSession.FalconPeer.BorrowPacketFromPool();
                // The clone is made before the gamer ids are written. A local recipient therefore
                // gets no id segment except the header that AddLocalPacket reads past.
                Packet.Clone(data.Packet, localPacket, true);
                ((LocalNetworkGamer)recipient).AddLocalPacket(localPacket, this);
            }
            else
            {


                //need to add required bytes on the remote player,
                // the recipientGamerId and our gamerId (sender Id) 

                data.WriteGamerIdToAndFrom((ushort)recipient.Id, (ushort)Id);

                //send it on
                NetworkSession.FalconPeer.EnqueueSendTo(recipient.FalconPeerId,
                    GetSendOptionsFromSendDataOptions(options), data.Packet);

                
            }

            // This runs for both the local and the remote branch. For a local send the clone is
            // queued and the original is returned here.
            NetworkSession.FalconPeer.ReturnPacketToPool(data.Packet);
            data.Init();
        }
    }
}
