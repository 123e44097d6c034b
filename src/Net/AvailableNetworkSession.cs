using System;
using System.Net;
namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Defines a session available on the network.
    /// </summary>
    public class AvailableNetworkSession
    {
        /// <summary>
        /// The FalconUDP peer that stands for this session's host or server.
        /// </summary>
        internal int FalconPeerId { get; set; }

        //some sessions such as ranked and player match have a server that controls the session.
        // in this case we will not be able to connect to any IP endpoints directly
        // we'll need to use FalconPeer.connect to talk to server and get info
        internal IPEndPoint[] HostIPEndPoints { get; set; }
        /// <summary>
        /// When true, the session is reached through the server and not through HostIPEndPoints.
        /// </summary>
        internal bool IsServerGame { get; set; }

        internal NetworkSessionType SessionType { get; private set; }
        internal int MaxLocalGamers { get; private set; }  

        //for the ping quality of service.
        internal bool ReceivedPongFromLastPing { get; set; }
        internal int NumberOfPings { get; set; }
        /// <summary>
        /// Elapsed time at the last ping sent, kept with the ping count for quality of service.
        /// </summary>
        internal TimeSpan EllapsedAtLastPing { get; set; }

        internal IPEndPoint OurPublicIPEndPoint { get; set; }

        /// <summary>
        /// Returns the total number of gamers that are currently in the associated network session.
        /// </summary>
        public int CurrentGamerCount { get; private set; }

        /// <summary>
        /// Returns the Gamertag of the host of the associated network session.
        /// </summary>
        public string HostGamertag { get;  internal set; }

        /// <summary>
        /// Returns the number of open private gamer slots (for invited players only) available in the 
        /// associated network session.
        /// </summary>
        public int OpenPrivateGamerSlots { get; private set; }

        /// <summary>
        /// Returns the number of open public gamer slots available in the associated network session.
        /// </summary>
        public int OpenPublicGamerSlots { get; private set; }

        /// <summary>
        /// Returns the quality of service for the associated network session.
        /// </summary>
        public QualityOfService QualityOfService { get; private set; }
        
        /// <summary>
        /// Returns custom session property values for the specified network session.
        /// </summary>
        public NetworkSessionProperties SessionProperties { get; private set; }

        /// <summary>
        /// If the session has a password.
        /// </summary>
        public bool HasPassword { get; internal set; }

        /// <summary>
        /// Only the counts and properties are set here. HostIPEndPoints, HostGamertag and the ping
        /// state are set by the caller.
        /// </summary>
        internal AvailableNetworkSession(
            int falconPeerId,
            NetworkSessionType type,
            int maxLocalGamers,
            int currentGamerCount,
            int openPublicGamerSlots,
            int openPrivateGamerSlots,
            NetworkSessionProperties properties
            )
        {
            FalconPeerId = falconPeerId;
            this.MaxLocalGamers = maxLocalGamers;
            this.SessionType = type;
            this.CurrentGamerCount = currentGamerCount;
            this.OpenPrivateGamerSlots = openPrivateGamerSlots;
            this.OpenPublicGamerSlots = openPublicGamerSlots;
            this.SessionProperties = properties;
            // Each session starts with its own empty QualityOfService.
            this.QualityOfService = new QualityOfService();
        }

        // find out if this session is for the specified ip, we need
        // to check both IP and port. as peers behind NAT's could have same public IP
        // but different ports ( otherwise make sure corporate or home NAT devices supports
        // hair-pining. 
        internal bool IsForIPEndPoint(IPEndPoint ip)
        {
            // HostIPEndPoints must be set before this call. Address and port must both match, so
            // two hosts behind one NAT with the same public IP are told apart by port.
            foreach (IPEndPoint hostIp in HostIPEndPoints)
            if (ip.Address.Equals(hostIp.Address) && 
                ip.Port == hostIp.Port)
            {
                return true;
            }

            return false;
        }

        // prints out info about the available network session, useful in the debug window.
        public override string ToString()
        {
            // Each field sits on its own line so the output lines up in a debug window.
            return string.Format("HostGamertag:           {0}\r\nCurrentGamerCount:      {1}\r\nOpenPrivateSlots:       {2}\r\nOpenPublicSlots:        {3}",
                HostGamertag, CurrentGamerCount, OpenPrivateGamerSlots, OpenPublicGamerSlots);
        }
    }
}
