/*
 * Reports a finished match: whether it was a team game, which team won, each player's gamertag and
 * score, and each player's team in team games. Only Score and IsRedTeam of PlayerMatchResult
 * travel on the wire, so Deserialize leaves the other per-player fields at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class PlayerMatchResult
    {
        internal UInt16 Score;
        internal bool IsRedTeam;
        internal Int32 Points;
        internal Int32 RankedGames;
        internal float ScoreExpected;
        internal float ScoreActual;
        internal bool ScoreApplied;
        internal Int32 Pos;
    }
    class PostMatchResults : ServerMessage
    {
        internal bool IsTeamGame;
        /// <summary>
        /// Null for non-team games. Serialize reads .Value when IsTeamGame is true, so it must be
        /// set in that case.
        /// </summary>
        internal bool? DidRedTeamWin;
        /// <summary>
        /// A list of pairs rather than a dictionary, so player order is kept and duplicate
        /// gamertags are not rejected.
        /// </summary>
        internal List<KeyValuePair<string, PlayerMatchResult>> PlayerResults = new List<KeyValuePair<string, PlayerMatchResult>>();

        public override void Serialize(Packet packet)
        {
            packet.WriteBool(this.IsTeamGame);
            if (this.IsTeamGame)
            {
                packet.WriteBool(this.DidRedTeamWin.Value);
            }
            // The player count is a single byte, so at most 255 players round-trip. For example,
            // 300 entries would announce 44 while all 300 rows are written.
            packet.WriteByte((Byte)this.PlayerResults.Count);
            foreach (var playerResult in this.PlayerResults)
            {
                packet.WriteStringPrefixSize(playerResult.Key, Encoding.UTF8);
                packet.WriteUInt16(playerResult.Value.Score);
                // The per-player team flag is written only in team games, matching the same check
                // in Deserialize.
                if (this.IsTeamGame)
                {
                    packet.WriteBool(playerResult.Value.IsRedTeam);
                }
            }
        }

        public static PostMatchResults Deserialize(Packet packet)
        {
            var response = new PostMatchResults();
            response.IsTeamGame = packet.ReadBool();
            if (response.IsTeamGame)
            {
                response.DidRedTeamWin = packet.ReadBool();
            }
            var playerResultCount = packet.ReadByte();
            for (int i = 0; i < playerResultCount; i++)
            {
                var gamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                var result = new PlayerMatchResult();
                result.Score = packet.ReadUInt16();
                if (response.IsTeamGame)
                {
                    result.IsRedTeam = packet.ReadBool();
                }
                response.PlayerResults.Add(new KeyValuePair<string, PlayerMatchResult>(gamerTag, result));
            }
            return response;
        }
    }
}
