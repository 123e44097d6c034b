/*
 * Event arguments naming the gamer whose leaderboards are being written and whether that gamer is
 * leaving the session.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public class WriteLeaderboardsEventArgs : EventArgs
    {
        public NetworkGamer Gamer { get; private set; }
        public Boolean IsLeaving { get; private set; }

        public WriteLeaderboardsEventArgs(NetworkGamer gamer, Boolean isLeaving)
        {
            Gamer = gamer;
            IsLeaving = isLeaving;
        }
    }
}
