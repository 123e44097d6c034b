namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Used to subscribe to on-off notifications of whether we're connected for leaderboard and network
    /// sessions that use server hosted sessions.
    /// </summary>
    public delegate void ServerConnectionChanged(bool isConnected);
}
