namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Options for sending packets over the network.
    /// </summary>
    public enum SendDataOptions
    {
        /// <summary>
        /// Chat audio packet data.
        /// </summary>
        /// <remarks>
        /// This value is undocumented.
        /// </remarks>
        Chat = 0,

        /// <summary>
        /// Packet data is delivered in the same order in which it was sent.
        /// </summary>
        InOrder = 1,

        /// <summary>
        /// Packet data is sent without a guarantee of arrival.
        /// </summary>
        None = 2,

        /// <summary>
        /// Packet data is guaranteed to arrive.
        /// </summary>
        /// <remarks>
        /// Fastest guaranteed delivery option. Also used for chat text packets.
        /// </remarks>
        Reliable = 3,

        /// <summary>
        /// Packet data is guaranteed to arrive and in the same order in which it was sent.
        /// </summary>
        ReliableInOrder = 4
    }
}
