/*
 * Drives the Guide and NetworkSession calls that go through the game server and checks what comes
 * back, both on the server and in this machine's gamer cache. Every call is asynchronous, so each
 * test starts the call and then pumps the harness until its callback has fired, asserting that the
 * wait ended in time. The helpers create gamers, sign them in, clear the local cache and read the
 * server's counts, and the tests chain them. Tests that need a server of their own make one with
 * World.NewServer, point a fresh harness at its port and stop it in a finally block so it never
 * outlives the test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Microsoft.Xna.Framework.Net.Tests
{
    /// <summary>
    /// The Guide and server jobs that talk to the game server stand-in.
    /// </summary>
    public class ServerJobTests
    {
        /// <summary>
        /// Creates a gamer on the server with password "pw", an email made from the tag, both flags
        /// set to true and the given Steam id and data. It pumps until the callback fires and
        /// returns the created gamer, which is null on failure; the failure text comes back through
        /// reason.
        /// </summary>
        static StoredGamer Create(Peer.Harness harness, string gamertag, ulong? steamId, byte[] gamerData, out string reason)
        {
            StoredGamer created = null;
            string why = null;
            bool done = false;
            // The callback only records its results and raises done; the harness pump below is
            // what lets it run.
            Guide.CreateGamer(gamertag, gamertag + "@example.org", "pw", true, true, steamId, gamerData, (g, r) => { created = g; why = r; done = true; });
            Assert.True(harness.PumpUntil(() => done));
            reason = why;
            return created;
        }

        /// <summary>
        /// Signs the stored gamer in with the given password and returns the result together with
        /// its reason text. The wait is given 15000 rather than the default that the other helpers
        /// use.
        /// </summary>
        static Tuple<SignInResult, string> SignIn(Peer.Harness harness, StoredGamer gamer, string password)
        {
            Tuple<SignInResult, string> result = null;
            Guide.SignInGamer(gamer, password, "en", (r, reason) => result = Tuple.Create(r, reason));
            Assert.True(harness.PumpUntil(() => result != null, 15000));
            return result;
        }

        /// <summary>
        /// Forgets the gamers stored on this machine, as on another machine than the one that
        /// created them.
        /// </summary>
        static void ForgetStoredGamers()
        {
            // Sign-in is stopped before the cache file is deleted and shown again afterwards, so
            // the reopened screen starts from the emptied cache.
            Guide.StopSignIn();
            System.IO.File.Delete(World.GamersCachePath);
            Guide.ShowSignIn(1, false);
        }

        static int[] Statistics(Peer.Harness harness)
        {
            int[] counts = null;
            // Only the first two values, the profile count and the game count, are kept; any other
            // test that needs the remaining three values sets its own callback.
            NetworkSession.SetGetServerStatisticsCallback((profiles, games, ticker, chatAge, bonus) => counts = new[] { profiles, games });
            NetworkSession.GetServerStatisticsAsync();
            Assert.True(harness.PumpUntil(() => counts != null));
            return counts;
        }

        [Fact]
        public void CreateGamerStoresItOnTheServerAndHere()
        {
            // Each test starts from World.Fresh, which returns the harness that every later pump
            // goes through.
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);
            string tag = World.NewTag("Ann");
            string reason;

            // Passing null as the Steam id creates a gamer with no Steam link.
            StoredGamer created = Create(harness, tag, null, new byte[] { 5 }, out reason);

            Assert.Equal(tag, created.Gamertag);
            Assert.Equal(new byte[] { 5 }, created.Data);
            // The cache holds the password hash, not the password, and it holds exactly one entry
            // after one create.
            Assert.Equal(SignInScreen.GetPassHash("pw"), Assert.Single(GamersCacheTests.Read()).Code);
            Assert.Equal(SignInResult.SignedInOnline, SignIn(harness, created, "pw").Item1);

            // The same tag in upper case counts as taken, so the create fails: it returns null,
            // gives a reason and shows that reason after the fixed prefix in the harness messages.
            Assert.Null(Create(harness, tag.ToUpperInvariant(), null, null, out reason));
            Assert.NotNull(reason);
            Assert.Contains("Failed to create a NetworkSession.: " + reason, harness.Messages);
        }

        [Fact]
        public void SignInBringsTheServersProfile()
        {
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);
            string tag = World.NewTag("Ann");
            string reason;
            StoredGamer created = Create(harness, tag, null, new byte[] { 1, 2 }, out reason);

            // A wrong password fails and shows a "Sign In Failed: " message; the right password
            // works afterwards, so a failed try does not lock the gamer out.
            Assert.Equal(SignInResult.Failed, SignIn(harness, created, "wrong").Item1);
            Assert.Contains(harness.Messages, m => m.StartsWith("Sign In Failed: "));
            Assert.Equal(SignInResult.SignedInOnline, SignIn(harness, created, "pw").Item1);

            // The signed-in gamer carries the email and data that were given at creation, which
            // shows they came back from the server's profile.
            SignedInGamer gamer = Assert.Single(Gamer.SignedInGamers);
            Assert.Equal(tag + "@example.org", gamer.Email);
            Assert.Equal(new byte[] { 1, 2 }, gamer.GamerData);
            Assert.True(gamer.IsSignedInToLive);
            Assert.Contains("Player \"" + tag + "\" has signed in", harness.Notifications);
            // Signing in the same gamer a second time fails with the fixed reason text.
            Tuple<SignInResult, string> again = SignIn(harness, created, "pw");
            Assert.Equal(SignInResult.Failed, again.Item1);
            Assert.Equal("A session has already signed in to the specified gamer.", again.Item2);
        }

        [Fact]
        public void SignInWithoutServerIsLocal()
        {
            // World.NewPort gives a port with no server behind it, so sign-in cannot reach the
            // server.
            Peer.Harness harness = World.Fresh(World.NewPort());
            // The gamer is stored locally with a hash of "pw" and SavePassword set, and no server
            // copy exists.
            GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Gamertag = "Ann", Code = SignInScreen.GetPassHash("pw"), SavePassword = true });
            Guide.ShowSignIn(1, false);

            // Offline sign-in succeeds as SignedInLocally even with the password "other", which
            // differs from the stored one.
            Assert.Equal(SignInResult.SignedInLocally, SignIn(harness, harness.SignInList[0], "other").Item1);

            Assert.False(Assert.Single(Gamer.SignedInGamers).IsSignedInToLive);
            Assert.Contains("Failed to connect, offline only.", harness.Notifications);
            // After the offline sign-in, persisting writes back the hash of "pw", not of "other".
            Assert.True(Guide.PersistGamers());
            Assert.Equal(SignInScreen.GetPassHash("pw"), Assert.Single(GamersCacheTests.Read()).Code);
        }

        [Fact]
        public void RetrieveProfileStoresAndSignsInTheGamer()
        {
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);
            string tag = World.NewTag("Ann");
            string reason;
            // The gamer exists on the server, but ForgetStoredGamers removes it from this machine,
            // so only RetrieveProfile can bring it back.
            Create(harness, tag, null, null, out reason);
            ForgetStoredGamers();
            List<RequestProfileResult> results = new List<RequestProfileResult>();
            List<string> reasons = new List<string>();
            SignInResult? signedIn = null;
            // Each call records every profile result and its reason in order; the sign-in callback
            // only keeps the last result.
            Action<string> retrieve = tagOrEmail => Guide.RetrieveProfile(tagOrEmail, "pw", "en", (r, why) => { results.Add(r); reasons.Add(why); }, (r, why) => signedIn = r);

            // The first request uses an unknown tag and is expected to fail as UnkownGamer.
            retrieve(World.NewTag("Nobody"));
            Assert.True(harness.PumpUntil(() => results.Count == 1));
            retrieve(tag + "@example.org");
            // Moving total game time to 11 seconds makes the pending request by email give up,
            // with OtherFailure and the reason "timed-out".
            SignInScreen.Instance.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(11)));
            harness.PumpFor(1000);
            // A third request by email succeeds and goes on to sign the gamer in, which is why the
            // wait is on signedIn.
            retrieve(tag + "@example.org");
            Assert.True(harness.PumpUntil(() => signedIn != null));
            // A fourth request, by tag, fails with "already have profile" because the profile is
            // now stored again.
            retrieve(tag);

            // Four calls give four results in the order they were made: unknown, timed out,
            // success and already present.
            Assert.Equal(new[] { RequestProfileResult.UnkownGamer, RequestProfileResult.OtherFailure, RequestProfileResult.Success, RequestProfileResult.OtherFailure }, results);
            Assert.Equal("timed-out", reasons[1]);
            Assert.Equal("already have profile", reasons[3]);
            Assert.Equal(SignInResult.SignedInOnline, signedIn);
            Assert.Equal(tag, Assert.Single(Gamer.SignedInGamers).Gamertag);
            // The recovered gamer is both in the cache file and in the sign-in screen's own list,
            // once.
            Assert.Contains(tag, ReadStoredTags());
            Assert.Single(SignInScreen.Instance.LocallyStoredGamers, g => g.Gamertag == tag);
        }

        static List<string> ReadStoredTags()
        {
            // Reads the cache file through GamersCacheTests and keeps only the tags, in the order
            // the file holds them.
            return GamersCacheTests.Read().ConvertAll(g => g.Gamertag);
        }

        [Fact]
        public void SteamUserSignsInByItsId()
        {
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);
            string tag = World.NewTag("Ann");
            // The id is drawn from 1 up to but not including long.MaxValue, so steamId + 1 is
            // still a valid ulong and a different id.
            ulong steamId = (ulong)new Random().NextInt64(1, long.MaxValue);
            string reason;
            // The gamer is created with the Steam id and then removed from the local cache, so
            // only the server can link the id to it.
            Create(harness, tag, steamId, null, out reason);
            ForgetStoredGamers();
            List<LoginSteamUserResult> results = new List<LoginSteamUserResult>();
            int guestCallbacks = 0;
            // A guest is signed in and at once signed out, so no gamer is signed in when the Steam
            // sign-in starts; its callback is counted to show it fires exactly once.
            Guide.SignInGamer(new StoredGamer { Gamertag = "Guest" }, null, "en", (r, why) => guestCallbacks++);
            Guide.SignOut(Gamer.SignedInGamers[0]);

            // An id one higher than the real one is unknown to the server and must fail before the
            // real id is tried.
            Guide.TrySignInSteamUser(steamId + 1, "en", (r, why) => results.Add(r));
            Assert.True(harness.PumpUntil(() => results.Count == 1));
            Guide.TrySignInSteamUser(steamId, "en", (r, why) => results.Add(r));
            Assert.True(harness.PumpUntil(() => results.Count == 2));

            Assert.Equal(new[] { LoginSteamUserResult.UnknownSteamUser, LoginSteamUserResult.Success }, results);
            Assert.Equal(1, guestCallbacks);
            Assert.Equal(tag, Assert.Single(Gamer.SignedInGamers).Gamertag);
            // After the Steam sign-in, the cache holds exactly the one recovered gamer.
            Assert.Equal(new[] { tag }, ReadStoredTags());
        }

        [Fact]
        public void EditGamerRenamesItHereAndOnTheServer()
        {
            Peer.Harness harness = World.Fresh();
            string tag = World.NewTag("Ann");
            string taken = World.NewTag("Bob");
            // Bob is signed in first and then signed out, so the server holds his tag and it is
            // taken when Ann tries to rename to it.
            harness.SignIn(taken, "pw");
            Guide.SignOut(Gamer.SignedInGamers[0]);
            harness.SignIn(tag, "pw");
            string newTag = World.NewTag("Anna");
            List<Tuple<bool, string>> results = new List<Tuple<bool, string>>();

            // Renaming to a taken tag fails with a reason; renaming to a fresh tag succeeds.
            Guide.EditGamer(tag, taken, "x@example.org", (ok, why) => results.Add(Tuple.Create(ok, why)));
            Assert.True(harness.PumpUntil(() => results.Count == 1));
            Guide.EditGamer(tag, newTag, "anna@example.org", (ok, why) => results.Add(Tuple.Create(ok, why)));
            Assert.True(harness.PumpUntil(() => results.Count == 2));

            Assert.False(results[0].Item1);
            Assert.NotNull(results[0].Item2);
            Assert.True(results[1].Item1);
            SignedInGamer gamer = Assert.Single(Gamer.SignedInGamers);
            Assert.Equal(newTag, gamer.Gamertag);
            Assert.Equal("anna@example.org", gamer.Email);
            // The cache keeps both gamers in sign-in order, and Ann's entry now carries the new
            // tag.
            Assert.Equal(new[] { taken, newTag }, ReadStoredTags());
        }

        [Fact]
        public void SignOutTellsTheServer()
        {
            Peer.Harness harness = World.Fresh();
            string tag = World.NewTag("Ann");
            harness.SignIn(tag, "pw");
            // harness.SignIn leaves the gamer marked to sign in automatically, and that flag is
            // what the sign-out must clear.
            Assert.True(Gamer.SignedInGamers[0].SignInAutomatically);
            // The server's profile count is read before the sign-out so the drop by one can be
            // checked.
            int signedIn = Statistics(harness)[0];

            Guide.SignOut(Gamer.SignedInGamers[0]);

            Assert.Empty(Gamer.SignedInGamers);
            Assert.Contains("Player \"" + tag + "\" has signed out", harness.Notifications);
            Assert.Equal(signedIn - 1, Statistics(harness)[0]);
            // Signing out clears SignInAutomatically in the cache, so the gamer is not signed in
            // again on the next start.
            Assert.False(Assert.Single(GamersCacheTests.Read()).SignInAutomatically);
        }

        [Fact]
        public void ServerConnectionFollowsTheServer()
        {
            GameServerStandIn.GameServer server = World.NewServer();
            Peer.Harness harness = World.Fresh(server.Port);
            List<bool> changes = new List<bool>();
            // Every change in the server connection is recorded as true or false, in order.
            NetworkSession.SetOnServerConnectionChangedCallback(connected => changes.Add(connected));
            NetOperationResult<object> result = null;
            try
            {
                NetworkSession.ConnectToServerAsync(r => result = r);
                Assert.True(harness.PumpUntil(() => result != null));
                Assert.True(result.Success);
                Assert.True(NetworkSession.IsConnectedToServer);
                // A gamer is signed in so the test can show that losing the server also signs the
                // gamer out.
                harness.SignIn(World.NewTag("Ann"), "pw");

                // Stopping the server must be seen as a disconnect: the changes list gets false
                // after true, a "Server disconnected" notification appears and no gamer stays
                // signed in.
                server.Stop();
                Assert.True(harness.PumpUntil(() => !NetworkSession.IsConnectedToServer));

                Assert.Equal(new[] { true, false }, changes);
                Assert.Contains("Server disconnected", harness.Notifications);
                Assert.Empty(Gamer.SignedInGamers);

                result = null;
                // Connecting again while the server is down fails and gives a message.
                NetworkSession.ConnectToServerAsync(r => result = r);
                Assert.True(harness.PumpUntil(() => result != null));
                Assert.False(result.Success);
                Assert.NotNull(result.NonSuccessMessage);

                int findCalls = 0;
                // Finding sessions with no server calls its callback once; the extra 2000 of
                // pumping checks that it is not called again later.
                NetworkSession.FindAsync(NetworkSessionType.PlayerMatch, 1, null, sessions => findCalls++);
                Assert.True(harness.PumpUntil(() => findCalls == 1));
                harness.PumpFor(2000);
                Assert.Equal(1, findCalls);
            }
            finally
            {
                // The connection callback is cleared and the server stopped even when an assert
                // fails.
                NetworkSession.SetOnServerConnectionChangedCallback(null);
                server.Stop();
            }
        }

        [Fact]
        public void ChatReachesSubscribersOnly()
        {
            Peer.Harness harness = World.Fresh();
            harness.SignIn(World.NewTag("Ann"), "pw");
            List<string> lines = new List<string>();
            DateTime time = DateTime.MinValue;
            // Each message is stored as hue, tag and text joined by spaces, and its sent time is
            // kept so it can be checked against the clock.
            NetworkSession.SetChatMessageCallback((hue, tag, text, sent) => { lines.Add(hue + " " + tag + " " + text); time = sent; });
            try
            {
                NetworkSession.ChatSubscribe();
                NetworkSession.ChatSendMessage(7, "Ann", "hello");
                Assert.True(harness.PumpUntil(() => lines.Count == 1));
                // After unsubscribing, the second message is sent but must not arrive; the 500 of
                // pumping gives it time to do so if it would.
                NetworkSession.ChatUnsubscribe();
                NetworkSession.ChatSendMessage(7, "Ann", "anyone?");
                harness.PumpFor(500);

                Assert.Equal(new[] { "7 Ann hello" }, lines);
                // The time that comes with the message must be within 5 seconds of this machine's
                // local time.
                Assert.True(Math.Abs((DateTime.Now - time).TotalSeconds) < 5);
            }
            finally
            {
                NetworkSession.SetChatMessageCallback(null);
            }
        }

        [Fact]
        public void StatisticsComeAsTheServerCountsThem()
        {
            // The text given to the new server is what comes back in the third statistics value.
            GameServerStandIn.GameServer server = World.NewServer("Bonus weekend");
            Peer.Harness harness = World.Fresh(server.Port);
            try
            {
                NetworkSession.SetGetServerStatisticsCallback(null);
                // Asking for statistics with no callback set throws at once instead of sending a
                // request.
                Assert.Throws<InvalidOperationException>(() => NetworkSession.GetServerStatisticsAsync());
                harness.SignIn(World.NewTag("Ann"), "pw");
                // A chat message is sent so the server has a recent chat time to report in the
                // fourth value.
                NetworkSession.ChatSendMessage(1, "Ann", "hi");
                object[] values = null;
                NetworkSession.SetGetServerStatisticsCallback((profiles, games, ticker, chatAge, bonus) => values = new object[] { profiles, games, ticker, chatAge, bonus });

                NetworkSession.GetServerStatisticsAsync();
                Assert.True(harness.PumpUntil(() => values != null));

                // The fresh server counts one profile, Ann, and no games.
                Assert.Equal(1, values[0]);
                Assert.Equal(0, values[1]);
                Assert.Equal("Bonus weekend", values[2]);
                Assert.InRange((float)values[3], 0f, 5f);
                // The fifth value is only checked to lie between 0 and 3600.
                Assert.InRange((int)values[4], 0, 3600);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LeaderboardsRankThePostedResults()
        {
            GameServerStandIn.GameServer server = World.NewServer();
            Peer.Harness harness = World.Fresh(server.Port);
            try
            {
                harness.SignIn(World.NewTag("Ann"), "pw");
                // Ann scores 10 here and 25 below, so her total is 35; Bob has 30 and Cid has 5.
                NetworkSession.PostMatchResults(new List<KeyValuePair<string, PlayerPostMatchResult>>
                {
                    new KeyValuePair<string, PlayerPostMatchResult>("Ann", new PlayerPostMatchResult { Score = 10 }),
                    new KeyValuePair<string, PlayerPostMatchResult>("Bob", new PlayerPostMatchResult { Score = 30 })
                });
                // Team results are posted for the same names; Ann's team score adds to her earlier
                // score.
                NetworkSession.PostTeamMatchResults(new List<KeyValuePair<string, PlayerPostMatchResult>>
                {
                    new KeyValuePair<string, PlayerPostMatchResult>("Ann", new PlayerPostMatchResult { Score = 25, IsRedTeam = true }),
                    new KeyValuePair<string, PlayerPostMatchResult>("Cid", new PlayerPostMatchResult { Score = 5 })
                }, true);
                LeaderboardValues all = null;
                LeaderboardValues page = null;

                // The first request asks for up to 10 rows, which covers all three players.
                NetworkSession.GetLeaderboardData(10, values => all = values);
                Assert.True(harness.PumpUntil(() => all != null));
                // The second request gives a single-row page at offset 1, which is the
                // second-ranked player.
                NetworkSession.GetLeaderboardData(1, 1, values => page = values);
                Assert.True(harness.PumpUntil(() => page != null));

                // Rows are ranked by total score: Ann with 35, then Bob with 30, then Cid with 5.
                Assert.Equal(new[] { "1 Ann 35", "2 Bob 30", "3 Cid 5" }, all.Rows.ConvertAll(r => r.Pos + " " + r.Gamertag + " " + r.Score));
                Assert.Equal("Bob", Assert.Single(page.Rows).Gamertag);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void GamerDataUploadComesBackAtTheNextSignIn()
        {
            Peer.Harness harness = World.Fresh();
            string tag = World.NewTag("Ann");
            Guide.ShowSignIn(1, false);
            bool created = false;
            // The gamer is created with both flags false and no data, so any data that comes back
            // later must come from the upload.
            Guide.CreateGamer(tag, tag + "@example.org", "pw", false, false, null, null, (g, r) => created = true);
            Assert.True(harness.PumpUntil(() => created));
            harness.SignIn(tag, "pw");
            Gamer.SignedInGamers[0].GamerData = new byte[] { 4, 2 };

            // The changed data is sent to the server, and the 300 of pumping lets the upload go
            // out before the gamer signs out.
            NetworkSession.AddUpdateGamerData();
            harness.PumpFor(300);
            Guide.SignOut(Gamer.SignedInGamers[0]);
            // The local entry is reset to just the tag, so the data seen after the next sign-in is
            // the copy held by the server.
            GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Gamertag = tag });
            harness.SignIn(tag, "pw");

            Assert.Equal(new byte[] { 4, 2 }, Gamer.SignedInGamers[0].GamerData);
        }

        [Fact]
        public void ServerLogRecordsCategoryAndText()
        {
            Peer.Harness harness = World.Fresh();
            harness.SignIn(World.NewTag("Ann"), "pw");

            // The server writes the entry to its log as the category name, a colon and the text.
            NetworkSession.PostServerLog(ServerLogCategory.Warning, "disk low");

            // The assert pumps until the log line appears, since the post is asynchronous.
            Assert.True(harness.PumpUntil(() => Array.IndexOf(World.Server.GetLogLines(), "Warning: disk low") >= 0));
        }
    }
}
