namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Describes match outcomes used for recording competition match results.
    /// </summary>
    public enum LeaderboardOutcome
    {
        /// <summary>
        /// The winner is not yet determined.
        /// </summary>
        None = 0,
        /// <summary>
        /// The game player is the winner.
        /// </summary>
        Win = 1,
        /// <summary>
        /// The game player is the loser.
        /// </summary>
        Loss = 2,
        /// <summary>
        /// Game match ended in tie.
        /// </summary>
        Tie = 3
    }
}
