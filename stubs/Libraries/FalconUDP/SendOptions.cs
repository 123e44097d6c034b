// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
using System;

namespace FalconUDP
{
    /// <summary>
    /// How a packet is sent: Reliable ones would be resent by the transport, InOrder ones arrive in order.
    /// </summary>
    [Flags]
    public enum SendOptions : byte
    {
        None = 0,
        Reliable = 1,
        InOrder = 2,
        ReliableOrdered = Reliable | InOrder,
        ReliableOrdinal = Reliable | InOrder,
    }
}
