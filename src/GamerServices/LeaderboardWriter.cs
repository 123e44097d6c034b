/*
 * Sealed leaderboard writer with no state; its disposal is an explicit no-op.
 */
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class LeaderboardWriter : IDisposable
    {
        public LeaderboardWriter()
        {
        }

        #region IDisposable Members

        /// <summary>
        /// Explicit implementation, so Dispose is reachable only through an IDisposable reference,
        /// for example a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion
    }
}
