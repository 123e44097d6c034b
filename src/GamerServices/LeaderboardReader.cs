/*
 * Sealed leaderboard reader that only exposes settable paging flags and an entry sequence as
 * auto-properties. Nothing sets them internally, so callers assign them, and Dispose releases
 * nothing.
 */
using System;
using System.Collections.Generic;


namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class LeaderboardReader : IDisposable
    {
        public LeaderboardReader()
        {
        }

        public Boolean CanPageDown
        {
            get;
            set;
        }
        public Boolean CanPageUp
        {
            get;
            set;
        }
        public IEnumerable<LeaderboardEntry> Entries
        {
            get;
            set;
        }

        public void Dispose()
        {
        }
    }
}
