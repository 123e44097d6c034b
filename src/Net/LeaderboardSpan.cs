namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Describes the time period that leaderboard results should be included.
    /// </summary>
    public enum LeaderboardSpan
    {
        /// <summary>
        /// All leaderboard data since this game was published to be played online.
        /// </summary>
        AllTime = 0,

        /// <summary>
        /// The month before the current date.
        /// </summary>
        Month = 1,

        /// <summary>
        /// The week before the current date.
        /// </summary>
        Week = 2,

        /// <summary>
        /// The half day before the current date.
        /// </summary>
        Day = 3
    }
}
