namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Represents possible types of LeaderboardKeys.
    /// </summary>
    public enum LeaderboardKey
    {
        /// <summary>
        /// Best score recorded in game play since this game was published to be played online.
        /// </summary>
        BestScoreLifeTime = 0,

        /// <summary>
        /// Best score recorded in the current game play.
        /// </summary>
        BestScoreRecent = 1,

        /// <summary>
        /// Best time recorded in game play since this game was published to be played online.
        /// </summary>
        BestTimeLifeTime = 2,

        /// <summary>
        /// Best time recorded in the current game play.
        /// </summary>
        BestTimeRecent = 3
    }
}
