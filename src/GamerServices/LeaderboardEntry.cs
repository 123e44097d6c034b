using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Velrovia.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class LeaderboardEntry
    {
        /// <summary>
        /// Gets and sets the rating for a gamer on a given leaderboard.
        /// </summary>
        public long Rating { get; set; }

        public PropertyDictionary Columns { get; internal set; }

        public Gamer Gamer { get; internal set; }

    }
}
