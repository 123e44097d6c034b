/*
 * Checks the gamers cache file that GamersLocalStorage reads and writes at World.GamersCachePath.
 * Each test first calls World.Fresh(), then fills the file through TryAddOrUpdateStoredGamer or by
 * writing raw bytes, and reads it back through the Read helper. The tests cover both file layouts,
 * replacing an entry by its tag, refusing guests, bulk updates that hold back the write, and a
 * file that cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Microsoft.Xna.Framework.Net.Tests
{
    /// <summary>
    /// gamers.cache, which every Guide job reads and writes.
    /// </summary>
    public class GamersCacheTests
    {
        static SignedInGamer Stored(string gamertag, byte[] gamerData)
        {
            // Fills every optional field (email, pass hash and gamer data) so that a round trip
            // proves each of them is written and read back.
            return new SignedInGamer { Gamertag = gamertag, Email = gamertag + "@example.org", Code = SignInScreen.GetPassHash("pw"), SavePassword = true, GamerData = gamerData };
        }

        /// <summary>
        /// Fails the test on the spot if the read reports failure, so callers only ever get a list
        /// back.
        /// </summary>
        internal static List<SignedInGamer> Read()
        {
            List<SignedInGamer> gamers;
            Assert.True(GamersLocalStorage.TryReadGamersFromFile(out gamers));
            return gamers;
        }

        [Fact]
        public void Version1FileReadsBackAsWritten()
        {
            World.Fresh();
            Assert.True(GamersLocalStorage.TryAddOrUpdateStoredGamer(Stored("Ann", new byte[] { 1, 2, 3 })));
            Assert.True(GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Gamertag = "Bob", SignInAutomatically = true }));

            // A version-1 file must open with the UInt16 value 32768, which sets it apart from the
            // version-0 layout below, where the first value matches the gamer count.
            Assert.Equal(32768, BitConverter.ToUInt16(File.ReadAllBytes(World.GamersCachePath), 0));
            List<SignedInGamer> gamers = Read();
            Assert.Equal(2, gamers.Count);
            Assert.Equal("Ann@example.org", gamers[0].Email);
            Assert.Equal(SignInScreen.GetPassHash("pw"), gamers[0].Code);
            Assert.Equal(new byte[] { 1, 2, 3 }, gamers[0].GamerData);
            Assert.Equal("Bob", gamers[1].Gamertag);
            Assert.True(gamers[1].SignInAutomatically);
            // Fields that were never set come back as null rather than empty arrays.
            Assert.Null(gamers[1].Code);
            Assert.Null(gamers[1].GamerData);
        }

        [Fact]
        public void Version0FileHasNoEmail()
        {
            World.Fresh();
            using (BinaryWriter writer = new BinaryWriter(File.Create(World.GamersCachePath)))
            {
                // The leading 1 matches the single gamer that is read back. After it come the tag,
                // two bools the test does not check, then the Code and GamerData arrays, each
                // after a UInt16 length.
                writer.Write((ushort)1);
                writer.Write("Old");
                writer.Write(true);
                writer.Write(false);
                writer.Write((ushort)2);
                writer.Write(new byte[] { 9, 9 });
                writer.Write((ushort)1);
                writer.Write((byte)7);
            }

            SignedInGamer gamer = Assert.Single(Read());
            Assert.Equal("Old", gamer.Gamertag);
            Assert.Null(gamer.Email);
            Assert.Equal(new byte[] { 9, 9 }, gamer.Code);
            Assert.Equal(new byte[] { 7 }, gamer.GamerData);
        }

        [Fact]
        public void UpdateReplacesOnlyTheEntryOfTheGivenTag()
        {
            World.Fresh();
            GamersLocalStorage.TryAddOrUpdateStoredGamer(Stored("Ann", null));
            GamersLocalStorage.TryAddOrUpdateStoredGamer(Stored("Bob", null));

            // The second argument names the entry to replace, so "Anna" takes Ann's place and
            // keeps her position ahead of Bob instead of being added at the end.
            GamersLocalStorage.TryAddOrUpdateStoredGamer(Stored("Anna", null), "Ann");

            List<SignedInGamer> gamers = Read();
            Assert.Equal(new[] { "Anna", "Bob" }, gamers.ConvertAll(g => g.Gamertag));
        }

        [Fact]
        public void GuestIsRefused()
        {
            World.Fresh();
            SignedInGamer guest = new SignedInGamer { Gamertag = "Guest", IsGuest = true };
            Assert.Throws<InvalidOperationException>(() => GamersLocalStorage.TryAddOrUpdateStoredGamer(guest));
            // Refusing the guest throws before anything is written, so no file exists afterwards.
            Assert.False(File.Exists(World.GamersCachePath));
        }

        [Fact]
        public void BulkUpdateWritesOnceAtTheEnd()
        {
            World.Fresh();
            GamersLocalStorage.BeginBulkUpdate();
            // Bulk updates cannot nest: a second Begin while one is open throws.
            Assert.Throws<InvalidOperationException>(() => GamersLocalStorage.BeginBulkUpdate());
            GamersLocalStorage.TryAddOrUpdateStoredGamer(Stored("Ann", null));
            GamersLocalStorage.TryAddOrUpdateStoredGamer(Stored("Bob", null));
            // While a bulk update is open, adds create no file, yet Read still sees both pending
            // gamers.
            Assert.False(File.Exists(World.GamersCachePath));
            Assert.Equal(2, Read().Count);

            Assert.True(GamersLocalStorage.EndBulkUpdate());

            // A second End with no open bulk update throws as well.
            Assert.Throws<InvalidOperationException>(() => GamersLocalStorage.EndBulkUpdate());
            Assert.Equal(new[] { "Ann", "Bob" }, Read().ConvertAll(g => g.Gamertag));
        }

        [Fact]
        public void UnreadableFileGivesNoGamersAndAMessage()
        {
            var harness = World.Fresh();
            // These three bytes are not a file the reader can parse.
            File.WriteAllBytes(World.GamersCachePath, new byte[] { 5, 0, 3 });

            List<SignedInGamer> gamers;
            Assert.False(GamersLocalStorage.TryReadGamersFromFile(out gamers));

            // When the read fails, the out list is null and exactly one message is logged,
            // starting with the fixed prefix.
            Assert.Null(gamers);
            Assert.StartsWith("Gamer Cache Read Failed: ", Assert.Single(harness.Messages));
        }
    }
}
