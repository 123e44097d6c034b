/*
 * Returns leaderboard rows as a UInt16 row count followed by each row's gamertag, position and
 * score. LeaderboardRow is a plain holder, and LeaderboardData owns the list of rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class LeaderboardRow
    {
        internal int Pos;
        internal string Gamertag;
        internal int Score;

    }
    class LeaderboardData : ServerMessage
    {
        internal List<LeaderboardRow> Rows = new List<LeaderboardRow>();

        public override void Serialize(Packet packet)
        {
            // The count is narrowed to UInt16, so lists longer than 65535 rows cannot round-trip.
            packet.WriteUInt16((UInt16)this.Rows.Count);
            foreach (var row in this.Rows)
            {
                // The wire order is gamertag, position, score, which differs from the field order
                // in LeaderboardRow, and Deserialize reads the same wire order.
                packet.WriteStringPrefixSize(row.Gamertag, Encoding.UTF8);
                packet.WriteInt32(row.Pos);
                packet.WriteInt32(row.Score);
            }
        }

        public static LeaderboardData Deserialize(Packet packet)
        {
            var response = new LeaderboardData();
            // A zero count leaves Rows empty, never null, because the list is created with the
            // object.
            var rowCount = packet.ReadUInt16();
            for (int i = 0; i < rowCount; i++)
            {
                var row = new LeaderboardRow();
                row.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                row.Pos = packet.ReadInt32();
                row.Score = packet.ReadInt32();
                response.Rows.Add(row);
            }
            return response;
        }
    }
}
