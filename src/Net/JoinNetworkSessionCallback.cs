using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Use this delegate to cache your IAsyncResult from Network.Session.BeginJoin - so that you can
    /// then call the method in a background thread.
    /// </summary>
    public delegate void JoinNetworkSessionCallback(NetworkSessionJoinResult result, NetworkSession session, String failReason);

}
