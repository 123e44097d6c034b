namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Describes why a NetworkSession ended.
    /// </summary>
    public enum NetworkSessionEndReason
    {
        /// <summary>
        /// The local gamer signed out.
        /// </summary>
        ClientSignedOut = 0,

        /// <summary>
        /// The host ended the session.
        /// </summary>
        HostEndedSession = 1,

        /// <summary>
        /// The host removed this machine from the session.
        /// </summary>
        RemovedByHost = 2,

        /// <summary>
        /// The network connection was lost.
        /// </summary>
        Disconnected = 3
    }
}
