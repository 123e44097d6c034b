/*
 * Carries server statistics: signed-in profile and online game counts as variable-length integers,
 * then optional ticker text. For game version 259 and later it also carries a chat message age and
 * the seconds until the next bonus hour. Both ends must use the same game version, because it
 * alone decides whether those last two fields are present.
 */
using System;
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class ServerStatisticsResponse : ServerMessage
    {
        const int CHAT_MSG_COUNT_VER = 259;

        int gameVersion;

        public int SignedInGamerProfiles;
        public int OnlineGames;
        public float ChatMessageAgeInSeconds;
        public int SecondsUntilNextBonusHour;
        public string TickerText;

        public ServerStatisticsResponse(int gameVersion)
        {
            this.gameVersion = gameVersion;
        }

        public override void Serialize(Packet packet)
        {
            packet.WriteVariableLengthInt32(this.SignedInGamerProfiles);
            packet.WriteVariableLengthInt32(this.OnlineGames);
            // A null or empty ticker is sent as a false flag only, so the reader leaves TickerText
            // null.
            bool hasTickerText = !String.IsNullOrEmpty(this.TickerText);
            packet.WriteBool(hasTickerText);
            if (hasTickerText)
            {
                packet.WriteStringPrefixSize(this.TickerText, Encoding.UTF8);
            }
            if (this.gameVersion >= CHAT_MSG_COUNT_VER)
            {
                packet.WriteSingle(this.ChatMessageAgeInSeconds);
                packet.WriteVariableLengthInt32(this.SecondsUntilNextBonusHour);
            }
        }

        public static ServerStatisticsResponse Deserialize(Packet packet, int gameVersion)
        {
            var msg = new ServerStatisticsResponse(gameVersion);
            msg.SignedInGamerProfiles = packet.ReadVariableLengthInt32();
            msg.OnlineGames = packet.ReadVariableLengthInt32();
            // Checking BytesRemaining lets a packet that ends right after the two counts be read
            // as having no ticker text.
            bool hasTickerText = packet.BytesRemaining > 0 && packet.ReadBool();
            if (hasTickerText)
            {
                msg.TickerText = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            // Versions below 259 never receive an age, so it is left at float.MaxValue. For
            // example, with version 258 the method returns here, and SecondsUntilNextBonusHour
            // stays 0 rather than -1.
            msg.ChatMessageAgeInSeconds = float.MaxValue;
            if (gameVersion < CHAT_MSG_COUNT_VER)
            {
                return msg;
            }
            msg.ChatMessageAgeInSeconds = packet.ReadSingle();
            // Stays -1 when the sender stopped after the chat age, so callers can tell a missing
            // bonus-hour value from a real one.
            msg.SecondsUntilNextBonusHour = -1;
            if(packet.BytesRemaining > 0)
            {
                msg.SecondsUntilNextBonusHour = packet.ReadVariableLengthInt32();
            }
            return msg;
        }
    }
}
