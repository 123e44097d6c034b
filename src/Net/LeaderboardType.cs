namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Leaderboard data is limited by the type of data to be returned in the read request.
    /// </summary>
    public enum LeaderboardType
    {
        /// <summary>
        /// Overall means use all possible players available in an unfiltered query.
        /// </summary>
        Overall = 0
    }
}
