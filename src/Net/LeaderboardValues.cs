/*
 * Public list of leaderboard rows, built by copying each row of internal LeaderboardData into a
 * new LeaderboardValueRow.
 */
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Net
{
    public class LeaderboardValues
	{
        public List<LeaderboardValueRow> Rows = new List<LeaderboardValueRow>();

        internal static LeaderboardValues FromLeaderboardData(LeaderboardData data)
        {
            LeaderboardValues values = new LeaderboardValues();

            // Rows are appended in the source order, so the positions are kept as given rather
            // than re-sorted.
            foreach (var row in data.Rows)
                values.Rows.Add(new LeaderboardValueRow() { Pos = row.Pos, Gamertag = row.Gamertag, Score = row.Score });

            return values;
        }
        
	}
}
