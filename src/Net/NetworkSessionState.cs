namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Without explicit values, Ended is 0, so a default state reads as Ended.
    /// </summary>
    public enum NetworkSessionState
    {
        /// <summary>
        /// Session has ended, or does not exist at all.
        /// </summary>
        Ended,

        /// <summary>
        /// Session is in Lobby, in this state it can 
        /// be join across the Network
        /// </summary>
        Lobby,

        /// <summary>
        /// Session has started, and ended game has not yet been set,
        /// in this state you cannot join the game over network, but you
        /// can join a locally created session.
        /// </summary>
        Playing
    }

}
