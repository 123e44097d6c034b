using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Use this delegate to cache your IAsyncResult from NetworkSession.BeginFind - so that you can
    /// make progress indicators in your game if the search is taking a while.
    /// if you want to add SEND data options - go through the network gamer.
    /// </summary>
    public delegate void FindAvaliableSessionsCallback(AvailableNetworkSessionCollection avaliableSessions);
}
