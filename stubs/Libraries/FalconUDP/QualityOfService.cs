// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
using System;

namespace FalconUDP
{
    /// <summary>
    /// What a FalconPeer knows about the link to one remote peer.
    /// </summary>
    public class QualityOfService
    {
        /// <summary>
        /// The round trip time of the last ping answered by the peer.
        /// </summary>
        public TimeSpan RoudTripTime { get; internal set; }

        /// <summary>
        /// True when nothing has come from the peer for a while.
        /// </summary>
        public bool IsNotResponding { get; internal set; }
    }
}
