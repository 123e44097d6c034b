/*
 * Round-trips server messages and session properties through a Packet and checks which fields the
 * reader recovers. What comes back depends on the game version given to the message and to
 * Deserialize, on a success flag, or on whether optional values are set. Written serializes each
 * message into a fresh packet, and the tests read it back from that same packet, so each type's
 * writer and reader are checked against each other. One test builds a packet by hand that ends
 * right after the email. The last test reads a formatted string from the resource class.
 */
using System;
using FalconUDP;
using Microsoft.Xna.Framework.Resources;
using Xunit;

namespace Microsoft.Xna.Framework.Net.Tests
{
    /// <summary>
    /// The wire layouts whose fields depend on a flag or on the game version, which the server
    /// jobs rest on.
    /// </summary>
    public class WireLayoutTests
    {
        /// <summary>
        /// Serializes into a new packet and returns that packet, which the tests then deserialize
        /// directly.
        /// </summary>
        static Packet Written(ServerMessage message)
        {
            Packet packet = new Packet();
            message.Serialize(packet);
            return packet;
        }

        /// <summary>
        /// Fills every field a successful logon response can carry, so the tests can see which of
        /// them survive the round trip at a given version.
        /// </summary>
        static GamerLogonResponseMessage Logon(int version)
        {
            return new GamerLogonResponseMessage(version) { Success = true, Gamertag = "Ann", Email = "ann@example.org", IsAllowedToPlayOnlineGames = true, LanguageCode = "en", GamerData = new byte[] { 4, 5 } };
        }

        [Fact]
        public void LogonResponseCarriesEmailFromVersion259()
        {
            // The same message is written and read at 258 and at 259. Only the 259 round trip
            // brings the email back, while the fields checked below come through at both versions.
            GamerLogonResponseMessage old = GamerLogonResponseMessage.Deserialize(Written(Logon(258)), 258);
            GamerLogonResponseMessage current = GamerLogonResponseMessage.Deserialize(Written(Logon(259)), 259);

            Assert.Null(old.Email);
            Assert.Equal("ann@example.org", current.Email);
            foreach (GamerLogonResponseMessage read in new[] { old, current })
            {
                Assert.Equal("Ann", read.Gamertag);
                Assert.True(read.IsAllowedToPlayOnlineGames);
                Assert.Equal("en", read.LanguageCode);
                // Message is never set on the written response, so it reads back null in both
                // cases.
                Assert.Null(read.Message);
                Assert.Equal(new byte[] { 4, 5 }, read.GamerData);
            }
        }

        [Fact]
        public void FailedLogonCarriesOnlyTheReason()
        {
            // Gamertag is set on this failed response but is not expected to reach the wire.
            Packet packet = Written(new GamerLogonResponseMessage(259) { Success = false, NonSuccessMessage = "wrong password", Gamertag = "Ann" });

            GamerLogonResponseMessage read = GamerLogonResponseMessage.Deserialize(packet, 259);

            Assert.False(read.Success);
            Assert.Equal("wrong password", read.NonSuccessMessage);
            Assert.Null(read.Gamertag);
            // Nothing is left unread, so a failed response ends right after its reason.
            Assert.Equal(0, packet.BytesRemaining);
        }

        [Fact]
        public void CreateGamerOptionalFieldsFollowTheirFlags()
        {
            // The hand-built packet below writes this code with no length prefix and still reads
            // the email after it, so the reader takes exactly these 48 bytes.
            byte[] code = new byte[48];
            CreateGamerMessage full = CreateGamerMessage.Deserialize(Written(new CreateGamerMessage { Gamertag = "Ann", Code = code, Email = "e", SteamId = 77, GamerData = new byte[] { 1 } }));
            // With Email null and no SteamId or GamerData set, all three optional fields read back
            // null.
            CreateGamerMessage bare = CreateGamerMessage.Deserialize(Written(new CreateGamerMessage { Gamertag = "Ann", Code = code, Email = null }));
            // Gamertag, code and email with nothing after them. Reading this must stop there
            // without throwing and leave SteamId null.
            Packet old = new Packet();
            old.WriteStringPrefixSize("Ann", System.Text.Encoding.UTF8);
            old.WriteBytes(code);
            old.WriteStringPrefixSize("e", System.Text.Encoding.UTF8);

            Assert.Equal(77UL, full.SteamId);
            Assert.Equal(new byte[] { 1 }, full.GamerData);
            Assert.Null(bare.Email);
            Assert.Null(bare.SteamId);
            Assert.Null(bare.GamerData);
            CreateGamerMessage fromOld = CreateGamerMessage.Deserialize(old);
            Assert.Equal("e", fromOld.Email);
            Assert.Null(fromOld.SteamId);
        }

        [Fact]
        public void StatisticsCarryChatAgeAndBonusHourFromVersion259()
        {
            // At 259 an empty ticker text comes back as null, while OnlineGames and
            // SecondsUntilNextBonusHour are carried.
            ServerStatisticsResponse stats = new ServerStatisticsResponse(259) { SignedInGamerProfiles = 300, OnlineGames = 2, TickerText = "", ChatMessageAgeInSeconds = 1.5f, SecondsUntilNextBonusHour = 90 };
            // At 258 the chat age is set but not carried, so the reader fills in float.MaxValue
            // instead of 1.5.
            ServerStatisticsResponse oldStats = new ServerStatisticsResponse(258) { SignedInGamerProfiles = 300, TickerText = "news", ChatMessageAgeInSeconds = 1.5f };

            ServerStatisticsResponse current = ServerStatisticsResponse.Deserialize(Written(stats), 259);
            ServerStatisticsResponse old = ServerStatisticsResponse.Deserialize(Written(oldStats), 258);

            Assert.Equal(300, current.SignedInGamerProfiles);
            Assert.Equal(2, current.OnlineGames);
            Assert.Null(current.TickerText);
            Assert.Equal(1.5f, current.ChatMessageAgeInSeconds);
            Assert.Equal(90, current.SecondsUntilNextBonusHour);
            Assert.Equal("news", old.TickerText);
            Assert.Equal(float.MaxValue, old.ChatMessageAgeInSeconds);
        }

        [Fact]
        public void SessionPropertiesKeepNullsAndMatchOnlySetValues()
        {
            // Eight nullable int slots. Only slots 0 and 2 are set, with int.MinValue testing the
            // edge of the range, and the nulls survive the packet as nulls.
            NetworkSessionProperties game = new NetworkSessionProperties();
            game[0] = 3;
            game[2] = int.MinValue;
            Packet packet = new Packet();
            game.WriteToPacket(packet);
            NetworkSessionProperties read = NetworkSessionProperties.ReadFromPacket(packet);

            Assert.Equal(new int?[] { 3, null, int.MinValue, null, null, null, null, null }, read);
            // An empty search matches anything. Each set search slot must equal the game's slot,
            // so 0 against a null slot fails, and so does 4 against 3.
            NetworkSessionProperties search = new NetworkSessionProperties();
            Assert.True(read.MatchesSearchProperties(search));
            search[0] = 3;
            Assert.True(read.MatchesSearchProperties(search));
            search[1] = 0;
            Assert.False(read.MatchesSearchProperties(search));
            search[1] = null;
            search[0] = 4;
            Assert.False(read.MatchesSearchProperties(search));
        }

        [Fact]
        public void StringsComeFromTheEmbeddedResource()
        {
            // The text comes from the embedded resource through the generated Strings property.
            Assert.Equal("Player \"{0}\" has signed in", Strings.GuideNotify_PlayerSignedIn);
        }
    }
}
