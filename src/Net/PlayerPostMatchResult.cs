namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// This class represents the result of a multiplayer match for a single player
    /// and is collected right before a match finishes. It is only used if you have
    /// specified in properies that results for that session should be uploaded (can
    /// only be used in ranked, and leaderboard local sessions.
    /// </summary>
    public struct PlayerPostMatchResult
    {
        /// <summary>
        /// Score is a positive integer where the higher the score the better (it could represent speed, etc)
        /// </summary>
        public ushort Score;

        /// <summary>
        /// Is the player a member of the red team (false, player belongs to blue team
        /// </summary>
        public bool IsRedTeam;
    }
}
