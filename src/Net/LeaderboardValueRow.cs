/*
 * One leaderboard row: position, gamer tag and score, as public fields.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
	public class LeaderboardValueRow
	{
        public Int32 Pos;

        public String Gamertag;
        public Int32 Score;
	}
}
