namespace Microsoft.Xna.Framework.Net
{
    //postMatch result will send the packages up the connecion to the server - when the game ends, the session will automatically write
    // the leaderboard data, based on NetworkSessionProperties[0] use for server leaderboards
    internal delegate void WriteLeaderboardsHandler(object sender, WriteLeaderboardsEventArgs e);
}
