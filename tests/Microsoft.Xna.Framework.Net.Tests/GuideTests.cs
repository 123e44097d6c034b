/*
 * Drives the Guide jobs that run without a server through the Peer.Harness returned by
 * World.Fresh(). The harness exposes the game, the sign-in list shown to the player, the
 * notifications, and pumping. Store puts gamers straight into the cache, and the tests then check
 * what ShowSignIn lists, how SignInGamer reports local or online results, and what PersistGamers
 * and ReadGamerData carry through the file.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Microsoft.Xna.Framework.Net.Tests
{
    /// <summary>
    /// The Guide jobs that need no server: start, show sign-in, guest sign-in, persist gamers,
    /// read gamer data and stop sign-in.
    /// </summary>
    public class GuideTests
    {
        static void Store(string gamertag, byte[] gamerData)
        {
            GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Gamertag = gamertag, GamerData = gamerData });
        }

        /// <summary>
        /// Reads the result right after SignInGamer returns without pumping, so it is null unless
        /// the callback ran during the call; the tests that use it rely on that.
        /// </summary>
        static SignInResult? SignIn(StoredGamer gamer)
        {
            SignInResult? result = null;
            Guide.SignInGamer(gamer, "pw", "en", (r, reason) => result = r);
            return result;
        }

        [Fact]
        public void StartAddsTheSignInScreenAndRefusesASecondStart()
        {
            Peer.Harness harness = World.Fresh();

            Assert.Contains(harness.Game.Components, c => c is SignInScreen);
            // A second GamerServicesComponent for the same game throws, and its message is
            // compared exactly.
            InvalidOperationException again = Assert.Throws<InvalidOperationException>(() => new GamerServicesComponent(harness.Game));
            Assert.Equal("already initalized", again.Message);
            // A separate peer process started as "unstarted" must report an
            // InvalidOperationException.
            using (PeerProcess unstarted = new PeerProcess("unstarted", "unstarted"))
                Assert.NotNull(unstarted.WaitFor("InvalidOperationException"));
        }

        [Fact]
        public void ShowSignInListsStoredGamersThenGuest()
        {
            Peer.Harness harness = World.Fresh();
            Store("Ann", new byte[] { 1 });
            Store("Bob", null);

            Guide.ShowSignIn(1, false);

            // Stored gamers are listed in file order, with Guest always added last.
            Assert.Equal(new[] { "Ann", "Bob", "Guest" }, harness.SignInList.ConvertAll(g => g.Gamertag));
            Assert.Equal(new byte[] { 1 }, harness.SignInList[0].Data);
            Assert.True(Guide.IsVisible);
            // The bad argument 2 throws ArgumentException even though the Guide is already
            // visible, so the argument is checked before the visibility check that throws on the
            // next line.
            Assert.Throws<ArgumentException>(() => Guide.ShowSignIn(2, false));
            Assert.Throws<GuideAlreadyVisibleException>(() => Guide.ShowSignIn(1, false));
        }

        [Fact]
        public void GuestSignsInLocally()
        {
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);

            Assert.Equal(SignInResult.SignedInLocally, SignIn(harness.SignInList.Find(g => g.Gamertag == "Guest")));

            SignedInGamer guest = Assert.Single(Gamer.SignedInGamers);
            Assert.True(guest.IsGuest);
            Assert.Contains("Player \"Guest\" has signed in", harness.Notifications);
        }

        [Fact]
        public void GuestSignsInOnlineBesideAnOnlineGamer()
        {
            Peer.Harness harness = World.Fresh();
            // NewTag gives a tag not used before, so the online sign-in does not clash with
            // earlier runs.
            Assert.Equal(SignInResult.SignedInOnline, harness.SignIn(World.NewTag("Ann"), "pw"));

            Assert.Equal(SignInResult.SignedInOnline, SignIn(harness.SignInList.Find(g => g.Gamertag == "Guest")));
            // The guest is the second signed-in gamer and counts as online because Ann is online.
            Assert.True(Gamer.SignedInGamers[1].IsSignedInToLive);
        }

        [Fact]
        public void PersistGamersWritesEverySignedInGamer()
        {
            Peer.Harness harness = World.Fresh();
            Store("Ann", null);
            Guide.ShowSignIn(1, false);
            // Forced offline mode makes the stored gamer sign in locally and posts the offline
            // notification checked below.
            Guide.SimulateOffline = true;
            Assert.Equal(SignInResult.SignedInLocally, SignIn(harness.SignInList[0]));
            Assert.Contains("Failed to connect, offline only.", harness.Notifications);
            SignIn(harness.SignInList.Find(g => g.Gamertag == "Guest"));
            Gamer.SignedInGamers[0].GamerData = new byte[] { 6 };

            Assert.True(Guide.PersistGamers());

            // Only Ann's new data comes back; the guest adds no entry.
            Assert.Equal(new List<byte[]> { new byte[] { 6 } }, Guide.ReadGamerData());
        }

        [Fact]
        public void ReadGamerDataGivesTheDataOfStoredGamers()
        {
            World.Fresh();
            Store("Ann", new byte[] { 1, 2 });
            Store("Bob", null);
            Store("Cid", new byte[] { 3 });

            // Bob has no data, so he is skipped, while the order of the others is kept.
            Assert.Equal(new List<byte[]> { new byte[] { 1, 2 }, new byte[] { 3 } }, Guide.ReadGamerData());
        }

        [Fact]
        public void StopSignInIgnoresALaterReply()
        {
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);
            StoredGamer created = null;
            string tag = World.NewTag("Ann");
            Guide.CreateGamer(tag, "a@example.org", "pw", true, false, null, null, (g, reason) => created = g);
            Assert.True(harness.PumpUntil(() => created != null));
            bool called = false;
            // The sign-in is started but not pumped, so its reply can only arrive after
            // StopSignIn.
            Guide.SignInGamer(created, "pw", "en", (r, reason) => called = true);

            Guide.StopSignIn();
            // Pumping afterwards gives any late reply time to arrive; it must be ignored, with no
            // callback and no signed-in gamer.
            harness.PumpFor(1000);

            Assert.False(Guide.IsVisible);
            Assert.False(called);
            Assert.Empty(Gamer.SignedInGamers);
        }
    }
}
