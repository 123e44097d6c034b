namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Used when attempting to join a session to indicate the result of the operation.
    /// </summary>
    public enum NetworkSessionJoinResult
    {
        /// <summary>
        /// when joining a peer hosted session returned when the session has it's max
        /// players.
        /// </summary>
        SessionFull = 0,

        /// <summary>
        /// error code that can be returned when joining a server hosted match, meaning the session id
        /// is not on the server.
        /// </summary>
        SessionNotFound = 1,

        /// <summary>
        /// An error code returned from server, meaning session could not be joined due to
        /// a connection error, or the session was in started state at the time of join.
        /// </summary>
        SessionNotJoinable = 2,

        /// <summary>
        /// The network session was sucessfully joined.
        /// </summary>
        Success = 3,

        /// <summary>
        /// Error code indicating a problem, such as no network service available, and the session
        /// could not be joined.
        /// </summary>
        Failed = 4
    }
}
