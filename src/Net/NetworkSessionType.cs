namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Represents possible types of NetworkSessions.
    /// </summary>
    public enum NetworkSessionType
    {
        /// <summary>
        /// Used to create a new local session without support for leaderboards.
        /// </summary>
        Local,

        /// <summary>
        /// Used to create a new local session with support for leaderboards.
        /// </summary>
        LocalWithLeaderboards,

        /// <summary>
        /// Used to create or find a multiplayer match.
        /// </summary>
        PlayerMatch,

        /// <summary>
        /// Used to create or find a ranked match.
        /// </summary>
        Ranked,

        //For connections over LAN
        SystemLink,
    }
}
