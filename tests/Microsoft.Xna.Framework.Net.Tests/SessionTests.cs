/*
 * Runs session scenarios between this test process, which acts as one machine, and PeerProcess
 * instances, which are other machines with their own ports that are driven by text commands.
 * Commands go in through Send, and replies are waited for by their first word with WaitFor, which
 * returns the whole reply line. Session events on this side are only raised while the harness
 * pumps, so each check on local state follows a PumpUntil. The helpers host a session, find
 * sessions, send UTF-8 text as single bytes and put a peer into a session. The tests use them to
 * cover local sessions, LAN and server-listed discovery, data delivery, lobby state, leaving,
 * simulated network conditions and configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Microsoft.Xna.Framework.Net.Tests
{
    /// <summary>
    /// The session jobs. This process is one machine; each other machine is
    /// a Peer process with its own ports.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// Creates a session of the given type with 2 as the second argument and 4 as the third,
        /// sets property 0 to 5 so that searches for 5 find it, and keeps the result in
        /// harness.Session so the harness pumps it from then on.
        /// </summary>
        static NetworkSession Host(Peer.Harness harness, NetworkSessionType type, string password = null)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            properties[0] = 5;
            NetOperationResult<NetworkSession> result = null;
            NetworkSession.CreateAsync(type, 2, 4, 0, properties, r => result = r, password);
            Assert.True(harness.PumpUntil(() => result != null));
            Assert.True(result.Success);
            return harness.Session = result.ReturnValue;
        }

        static AvailableNetworkSessionCollection Find(Peer.Harness harness, NetworkSessionType type, NetworkSessionProperties searchProperties)
        {
            AvailableNetworkSessionCollection found = null;
            bool done = false;
            // Asks for at most one local gamer's view of sessions of the type; done is raised
            // separately because the callback may pass a null or empty collection.
            NetworkSession.FindAsync(type, 1, searchProperties, sessions => { found = sessions; done = true; });
            Assert.True(harness.PumpUntil(() => done));
            return found;
        }

        static void Send(LocalNetworkGamer gamer, string text, SendDataOptions options)
        {
            PacketWriter writer = new PacketWriter();
            // Each UTF-8 byte is written on its own, so the peer receives exactly the text's bytes
            // with no length prefix.
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                writer.WriteByte(b);
            gamer.SendData(writer, options);
        }

        /// <summary>
        /// This machine hosts a system-link session with an online gamer, and another machine
        /// joins it.
        /// </summary>
        static PeerProcess HostAndJoin(Peer.Harness harness, string gamertag, string joinerGamertag, out NetworkSession session)
        {
            harness.SignIn(gamertag, "pw");
            session = Host(harness, NetworkSessionType.SystemLink);
            // The joiner is given World.RemotePort and World.LocalPort in the same order as the
            // other LAN peers in this file.
            PeerProcess joiner = PeerProcess.SignedIn(joinerGamertag, World.RemotePort, World.LocalPort);
            Join(joiner, "SystemLink");
            NetworkSession hosted = session;
            // Waiting for the remote gamer means the join is seen on this side too, not only in
            // the peer's reply.
            Assert.True(harness.PumpUntil(() => hosted.RemoteGamers.Count == 1));
            return joiner;
        }

        static void Join(PeerProcess peer, string sessionType, string password = "")
        {
            peer.Send("find " + sessionType);
            // The peer must see exactly one session before it is told to join.
            Assert.Equal("found 1", peer.WaitFor("found"));
            peer.Send("join " + password);
            // The reply ends in a space after Success because its reason field is empty on
            // success.
            Assert.Equal("joined Success ", peer.WaitFor("joined"));
        }

        [Fact]
        public void LocalSessionHasALocalGamerPerSignedInGamer()
        {
            Peer.Harness harness = World.Fresh();
            // Ann is stored with no password hash, so she can be signed in offline below with any
            // password.
            GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Gamertag = "Ann" });
            Guide.ShowSignIn(1, false);
            // SimulateOffline makes the sign-ins below local, without the server.
            Guide.SimulateOffline = true;
            Guide.SignInGamer(harness.SignInList.Find(g => g.Gamertag == "Guest"), "", "en");
            // A value of 0 in the third argument of CreateAsync is rejected with
            // ArgumentOutOfRangeException before any session exists.
            Assert.Throws<ArgumentOutOfRangeException>(() => NetworkSession.CreateAsync(NetworkSessionType.Local, 2, 0, 0, null, r => { }, null));
            Guide.SignInGamer(harness.SignInList[0], "pw", "en");

            NetworkSession session = Host(harness, NetworkSessionType.Local);

            List<string> joined = new List<string>();
            session.GamerJoined += (s, e) => joined.Add(e.Gamer.Gamertag);
            // Handlers added after creation still get a GamerJoined for each local gamer already
            // present, in sign-in order: the guest, then Ann.
            Assert.Equal(new[] { "Guest", "Ann" }, joined);
            // Ann, not the guest signed in first, becomes the host.
            Assert.Equal("Ann", session.Host.Gamertag);
            Assert.Equal(2, session.LocalGamers.Count);
            // A second CreateAsync while this session is live throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => NetworkSession.CreateAsync(NetworkSessionType.Local, 2, 4, 0, null, r => { }, null));

            PacketWriter writer = new PacketWriter();
            writer.WriteVector2(new Vector2(1, 2));
            writer.WriteVector3(new Vector3(3, 4, 5));
            writer.WriteVector4(new Vector4(6, 7, 8, 9));
            writer.WriteHalfSingle(1.5f);
            writer.WriteHalfVector2(new Vector2(0.5f, -2));
            writer.WriteColor(new Color(1, 2, 3, 4));
            writer.WriteSolidColor(new Color(5, 6, 7, 8));
            // The data goes from the first local gamer directly to the second and is read back in
            // the same order it was written.
            session.LocalGamers[0].SendData(writer, SendDataOptions.Reliable, session.LocalGamers[1]);

            PacketReader reader = new PacketReader();
            NetworkGamer sender;
            // The size is 49 bytes: 8 for the Vector2, 12 for the Vector3, 16 for the Vector4, 2
            // for the half, 4 for the half Vector2, 4 for the Color and 3 for the solid colour.
            Assert.Equal(49, session.LocalGamers[1].ReceiveData(reader, out sender));
            Assert.Same(session.LocalGamers[0], sender);
            Assert.Equal(new Vector2(1, 2), reader.ReadVector2());
            Assert.Equal(new Vector3(3, 4, 5), reader.ReadVector3());
            Assert.Equal(new Vector4(6, 7, 8, 9), reader.ReadVector4());
            Assert.Equal(1.5f, reader.ReadSingleFromHalfSingle());
            Assert.Equal(new Vector2(0.5f, -2), reader.ReadVector2FromHalfVector2());
            Assert.Equal(new Color(1, 2, 3, 4), reader.ReadColor());
            // The solid colour does not carry its alpha, so 8 comes back as 255.
            Assert.Equal(new Color(5, 6, 7, 255), reader.ReadSolidColor());
            // The sender's own queue stays empty because the data was sent to the other gamer
            // only.
            Assert.False(session.LocalGamers[0].IsDataAvailable);
        }

        [Fact]
        public void LanHostIsFoundWithItsDetails()
        {
            Peer.Harness harness = World.Fresh();
            string host = World.NewTag("Bob");
            using (PeerProcess peer = PeerProcess.SignedIn(host, World.RemotePort, World.LocalPort))
            {
                // The peer hosts a four-gamer LAN session, which carries property 0 set to 5 like
                // every Host-made session.
                peer.Send("host SystemLink 4");
                Assert.Equal("hosted", peer.WaitFor("hosted"));
                NetworkSessionProperties search = new NetworkSessionProperties();
                search[0] = 5;

                AvailableNetworkSession found = Assert.Single(Find(harness, NetworkSessionType.SystemLink, search));

                Assert.Equal(host, found.HostGamertag);
                Assert.Equal(1, found.CurrentGamerCount);
                // Three slots are open because the session allows 4 gamers and the host fills 1.
                Assert.Equal(3, found.OpenPublicGamerSlots);
                Assert.Equal(5, found.SessionProperties[0]);
                // Quality of service is measured after the session is found, so the test pumps
                // until it becomes available.
                Assert.True(harness.PumpUntil(() => found.QualityOfService.IsAvaliable, 15000));
                // A search for property value 6 does not match the host's 5 and finds nothing.
                search[0] = 6;
                Assert.Empty(Find(harness, NetworkSessionType.SystemLink, search));
            }
        }

        [Fact]
        public void LanJoinLetsEveryMachineSeeTheOthers()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann"), bob = World.NewTag("Bob"), cid = World.NewTag("Cid");
            harness.SignIn(ann, "pw");
            using (PeerProcess host = PeerProcess.SignedIn(bob, World.RemotePort, World.LocalPort))
            using (PeerProcess third = PeerProcess.SignedIn(cid, World.NewPort(), World.RemotePort))
            {
                host.Send("host SystemLink 4");
                Assert.Equal("hosted", host.WaitFor("hosted"));
                AvailableNetworkSession found = Assert.Single(Find(harness, NetworkSessionType.SystemLink, null));
                NetworkSessionJoinResult? result = null;
                // The joined session is stored in harness.Session so that the harness pumps it.
                NetworkSession.JoinAsync(found, (r, joined, reason) => { result = r; harness.Session = joined; });
                Assert.True(harness.PumpUntil(() => result != null));
                Assert.Equal(NetworkSessionJoinResult.Success, result);
                List<string> seen = new List<string>();
                // The handler is added after the join and still reports Bob, the host already in
                // the session.
                harness.Session.GamerJoined += (s, e) => seen.Add(e.Gamer.Gamertag);

                Assert.True(harness.PumpUntil(() => seen.Contains(bob)));
                Assert.NotNull(host.WaitFor("gamerjoined " + ann));
                Assert.Contains(harness.Notifications, n => n.StartsWith(bob + " The current session had added"));
                // Cid's join is checked from all three sides: Cid sees Bob and Ann, Bob sees Cid,
                // and this process sees Cid.
                Join(third, "SystemLink");
                Assert.NotNull(third.WaitFor("gamerjoined " + bob));
                Assert.NotNull(third.WaitFor("gamerjoined " + ann));
                Assert.NotNull(host.WaitFor("gamerjoined " + cid));
                Assert.True(harness.PumpUntil(() => seen.Contains(cid)));
                // Hosting stays with Bob after others join.
                Assert.Equal(bob, harness.Session.Host.Gamertag);
            }
        }

        [Fact]
        public void GameDataReachesTheOtherMachine()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann"), bob = World.NewTag("Bob");
            NetworkSession session;
            using (PeerProcess joiner = HostAndJoin(harness, ann, bob, out session))
            {
                // With no target gamer given, the text goes to every gamer, and the joiner reports
                // it as Ann's data.
                Send(session.LocalGamers[0], "hello", SendDataOptions.ReliableInOrder);
                Assert.Equal("data " + ann + " hello", joiner.WaitFor("data"));
                PacketWriter writer = new PacketWriter();
                writer.WriteByte((byte)'!');
                // Sending to the remote gamer on its own also reaches the joiner.
                session.LocalGamers[0].SendData(writer, SendDataOptions.Reliable, session.RemoteGamers[0]);
                Assert.Equal("data " + ann + " !", joiner.WaitFor("data"));

                joiner.Send("send hi there");
                LocalNetworkGamer gamer = session.LocalGamers[0];
                Assert.True(harness.PumpUntil(() => gamer.IsDataAvailable));
                PacketReader reader = new PacketReader();
                NetworkGamer sender;
                // "hi there" is 8 UTF-8 bytes, so ReceiveData returns 8, and the first byte read
                // is 'h'.
                Assert.Equal(8, gamer.ReceiveData(reader, out sender));
                Assert.Equal(bob, sender.Gamertag);
                Assert.Equal((byte)'h', reader.ReadByte());
            }
        }

        [Fact]
        public void GuestSignedInFirstIsNotTakenForTheHost()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann");
            Guide.ShowSignIn(1, false);
            // The guest signs in before Ann, so it is the first local gamer in the session
            // HostAndJoin creates.
            Guide.SignInGamer(harness.SignInList.Find(g => g.Gamertag == "Guest"), "", "en");
            NetworkSession session;
            using (PeerProcess joiner = HostAndJoin(harness, ann, World.NewTag("Bob"), out session))
            {
                Assert.Equal(ann, session.Host.Gamertag);
                // Local gamers keep sign-in order, and only Ann, the second, is host.
                Assert.Equal(new[] { false, true }, session.LocalGamers.Select(g => g.IsHost));
                // The joiner reports each gamer's tag, IsHost and the host's tag, and the guest is
                // listed with Ann as host.
                Assert.Equal("gamerjoined Guest False " + ann, joiner.WaitFor("gamerjoined Guest"));
                Assert.Equal("gamerjoined " + ann + " True " + ann, joiner.WaitFor("gamerjoined " + ann));
            }
        }

        [Fact]
        public void DataSentAsAGamerJoinsReachesItsMachine()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann");
            harness.SignIn(ann, "pw");
            NetworkSession session = Host(harness, NetworkSessionType.SystemLink);
            bool welcomed = false;
            // The welcome is only sent when the joining gamer is remote, not for local gamers.
            session.GamerJoined += (s, e) =>
            {
                if (!e.Gamer.IsLocal)
                {
                    Send(session.LocalGamers[0], "welcome", SendDataOptions.ReliableInOrder);
                    welcomed = true;
                }
            };
            using (PeerProcess joiner = PeerProcess.SignedIn(World.NewTag("Bob"), World.RemotePort, World.LocalPort))
            {
                joiner.Send("find SystemLink");
                Assert.Equal("found 1", joiner.WaitFor("found"));
                joiner.Send("join");

                // Read alone until the welcome is queued, so that it goes out with the join response
                harness.Session = null;
                Stopwatch waited = Stopwatch.StartNew();
                // The loop is bounded at 10000 so a join that never arrives fails the assert below
                // instead of hanging.
                while (!welcomed && waited.ElapsedMilliseconds < 10000)
                {
                    session.Read();
                    Thread.Sleep(5);
                }
                // One Send after the welcome is queued sends it together with the join response.
                session.Send();
                // Handing the session back to the harness lets later pumps and the joiner's wait
                // go on as usual.
                harness.Session = session;

                Assert.Equal("data " + ann + " welcome", joiner.WaitFor("data"));
            }
        }

        [Fact]
        public void LobbyAndGameStateReachEveryMachine()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann"), bob = World.NewTag("Bob");
            NetworkSession session;
            using (PeerProcess joiner = HostAndJoin(harness, ann, bob, out session))
            {
                // Right after the join, the joiner sees both gamers as not ready.
                Assert.NotNull(joiner.WaitFor("ready " + ann + " False"));
                Assert.NotNull(joiner.WaitFor("ready " + bob + " False"));
                int started = 0;
                session.GameStarted += (s, e) => started++;

                // StartGame raises GameStarted here once, tells the joiner and puts the session in
                // Playing.
                session.StartGame();
                Assert.NotNull(joiner.WaitFor("gamestarted"));
                Assert.Equal(1, started);
                Assert.Equal(NetworkSessionState.Playing, session.SessionState);

                joiner.Send("ready");
                Assert.NotNull(joiner.WaitFor("ready " + bob + " True"));
                Assert.True(harness.PumpUntil(() => session.RemoteGamers[0].IsReady));
                // The remote gamer is ready but the local one is not, so not everyone is ready
                // yet.
                Assert.False(session.IsEveryoneReady);
                // Setting the local gamer ready makes IsEveryoneReady true at once on this side,
                // and the joiner then sees the change.
                session.LocalGamers[0].IsReady = true;
                Assert.True(session.IsEveryoneReady);
                Assert.Equal("ready " + ann + " True True", joiner.WaitFor("ready " + ann));

                // ResetReady clears every gamer's ready flag, and the joiner sees Bob set back to
                // not ready.
                session.ResetReady();
                Assert.False(session.IsEveryoneReady);
                Assert.Equal("ready " + bob + " False False", joiner.WaitFor("ready " + bob));

                // EndGame tells the joiner and puts the session back in Lobby.
                session.EndGame();
                Assert.NotNull(joiner.WaitFor("gameended"));
                Assert.Equal(NetworkSessionState.Lobby, session.SessionState);
            }
        }

        [Fact]
        public void LeavingEndsTheSessionOrDropsTheGamer()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann"), bob = World.NewTag("Bob");
            NetworkSession session;
            using (PeerProcess joiner = HostAndJoin(harness, ann, bob, out session))
            {
                List<string> left = new List<string>();
                session.GamerLeft += (s, e) => left.Add(e.Gamer.Gamertag);

                // Removing the remote machine ends the session for the joiner with RemovedByHost
                // and raises GamerLeft here for Bob.
                session.RemoteGamers[0].Machine.RemoveFromSession();
                Assert.Equal("sessionended RemovedByHost", joiner.WaitFor("sessionended"));
                Assert.Equal(new[] { bob }, left);
                Assert.Contains(bob + " One or more players left the session", harness.Notifications);

                Join(joiner, "SystemLink");
                // The joiner rejoins and disposes its session; this side sees a second GamerLeft.
                joiner.Send("dispose");
                Assert.True(harness.PumpUntil(() => left.Count == 2));

                Join(joiner, "SystemLink");
                // After "lost" the joiner drops out, this side sees a third GamerLeft and the
                // joiner gets HostEndedSession and a server-disconnect notice; it then has to sign
                // in again.
                joiner.Send("lost");
                Assert.True(harness.PumpUntil(() => left.Count == 3));
                Assert.Equal("sessionended HostEndedSession", joiner.WaitFor("sessionended"));
                Assert.NotNull(joiner.WaitFor("notify Server disconnected"));
                joiner.Send("signin " + bob + " pw");
                Assert.Equal("signedin SignedInOnline", joiner.WaitFor("signedin"));

                Join(joiner, "SystemLink");
                // After the last join exactly one remote gamer is present, so disposing the host
                // session then ends it for that joiner with HostEndedSession.
                Assert.True(harness.PumpUntil(() => session.RemoteGamers.Count == 1));
                session.Dispose();
                Assert.Equal("sessionended HostEndedSession", joiner.WaitFor("sessionended"));
            }
        }

        [Fact]
        public void ServerListedSessionIsFoundAndJoinedThroughTheServer()
        {
            Peer.Harness harness = World.Fresh();
            Guide.ShowSignIn(1, false);
            Guide.SignInGamer(harness.SignInList.Find(g => g.Gamertag == "Guest"), "", "en");
            // A guest cannot create a server-listed PlayerMatch session, so the call throws at
            // once.
            Assert.Throws<InvalidOperationException>(() => NetworkSession.CreateAsync(NetworkSessionType.PlayerMatch, 1, 4, 0, null, r => { }, null));
            Guide.SignOut(Gamer.SignedInGamers[0]);
            string ann = World.NewTag("Ann");
            harness.SignIn(ann, "pw");
            // The session is hosted with the password "secret", which joiners must give.
            NetworkSession session = Host(harness, NetworkSessionType.PlayerMatch, "secret");

            using (PeerProcess joiner = PeerProcess.SignedIn(World.NewTag("Bob"), World.NewPort(), World.NewPort()))
            using (PeerProcess finder = PeerProcess.SignedIn(World.NewTag("Cid"), World.NewPort(), World.NewPort()))
            {
                // Each listing pumps 200 first so that this side's updates reach the server; it
                // returns the finder's "session" line, or null when nothing is found.
                Func<string> listing = () =>
                {
                    harness.PumpFor(200);
                    finder.Send("find PlayerMatch");
                    return finder.WaitFor("found") == "found 0" ? null : finder.WaitFor("session");
                };
                // The listed line has the host, gamer count 1, open slots 3, a True field and
                // property 0 as 5.
                Assert.Equal("session " + ann + " 1 3 True 5", listing());

                joiner.Send("find PlayerMatch");
                Assert.Equal("found 1", joiner.WaitFor("found"));
                joiner.Send("join wrong");
                // A wrong password fails with the reply "joined Failed 0 1", and the right
                // password then joins.
                Assert.Equal("joined Failed 0 1", joiner.WaitFor("joined"));
                Join(joiner, "PlayerMatch", "secret");
                Assert.True(harness.PumpUntil(() => session.RemoteGamers.Count == 1));
                session.UpdateSessionProperties(new List<Tuple<int, int?>> { Tuple.Create(0, (int?)7) });
                // After the join and the property change, the listing shows 2 gamers, 2 open slots
                // and property 7.
                Assert.Equal("session " + ann + " 2 2 True 7", listing());

                joiner.Send("dispose");
                Assert.True(harness.PumpUntil(() => session.RemoteGamers.Count == 0));
                // After the joiner leaves, the listing is back to 1 gamer and 3 slots, and the
                // property stays 7.
                Assert.Equal("session " + ann + " 1 3 True 7", listing());
                session.Dispose();
                // Disposing the host session removes it from the server's listing.
                Assert.Null(listing());
            }
        }

        [Fact]
        public void JoinFailsWhenTheListedHostDoesNotAnswer()
        {
            GameServerStandIn.GameServer server = World.NewServer();
            Peer.Harness harness = World.Fresh(server.Port);
            try
            {
                harness.SignIn(World.NewTag("Ann"), "pw");
                using (PeerProcess host = PeerProcess.SignedIn(World.NewTag("Bob"), World.NewPort(), World.NewPort(), serverPort: server.Port))
                {
                    host.Send("host PlayerMatch 4");
                    Assert.Equal("hosted", host.WaitFor("hosted"));
                }
                AvailableNetworkSession found = Assert.Single(Find(harness, NetworkSessionType.PlayerMatch, null));
                NetworkSessionJoinResult? result = null;

                NetworkSession.JoinAsync(found, (r, joined, reason) => result = r);

                Assert.True(harness.PumpUntil(() => result != null));
                // A join to the listing whose host is gone fails as SessionNotJoinable.
                Assert.Equal(NetworkSessionJoinResult.SessionNotJoinable, result);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NetworkConditionsDelayAndDropTraffic()
        {
            Peer.Harness harness = World.Fresh();
            string ann = World.NewTag("Ann");
            NetworkSession session;
            using (PeerProcess joiner = HostAndJoin(harness, ann, World.NewTag("Bob"), out session))
            {
                // With loss set to 1, "lost" is sent unreliably and never arrives, so the joiner's
                // next data line is "late".
                session.SimulatedPacketLoss = 1;
                Send(session.LocalGamers[0], "lost", SendDataOptions.None);
                harness.PumpFor(300);
                session.SimulatedPacketLoss = 0;
                // Latency of 500 with jitter of 100 delays delivery by at least 400; the lower
                // bound of 380 leaves 20 of slack for timing.
                session.SimulatedLatency = TimeSpan.FromMilliseconds(500);
                session.SimulateJitter = TimeSpan.FromMilliseconds(100);
                Stopwatch sent = Stopwatch.StartNew();
                Send(session.LocalGamers[0], "late", SendDataOptions.None);

                Assert.Equal("data " + ann + " late", joiner.WaitFor("data"));
                Assert.InRange(sent.ElapsedMilliseconds, 380, 5000);
                // The sent and received rates rise above zero with traffic and fall back to zero
                // within 3000 once it stops.
                Assert.True(harness.PumpUntil(() => session.BytesPerSecondSent > 0));
                joiner.Send("send hi");
                Assert.True(harness.PumpUntil(() => session.BytesPerSecondReceived > 0));
                Assert.True(harness.PumpUntil(() => session.BytesPerSecondSent == 0 && session.BytesPerSecondReceived == 0, 3000));
            }
        }

        [Fact]
        public void ConfigurationSeparatesGamesAndRestartsTheTransport()
        {
            Peer.Harness harness = World.Fresh();
            harness.SignIn(World.NewTag("Ann"), "pw");
            NetworkSession session = Host(harness, NetworkSessionType.SystemLink);
            // A peer set up with the game name "OtherGame" does not see this game's LAN session.
            using (PeerProcess otherGame = PeerProcess.SignedIn(World.NewTag("Bob"), World.RemotePort, World.LocalPort, "OtherGame"))
            {
                otherGame.Send("find SystemLink");
                Assert.Equal("found 0", otherGame.WaitFor("found"));
            }
            session.Dispose();
            session = Host(harness, NetworkSessionType.PlayerMatch);
            // A peer with the same game name but the version value 258 does not see this
            // PlayerMatch session either.
            using (PeerProcess olderVersion = PeerProcess.SignedIn(World.NewTag("Cid"), World.NewPort(), World.NewPort(), "Tests", 258))
            {
                olderVersion.Send("find PlayerMatch");
                Assert.Equal("found 0", olderVersion.WaitFor("found"));
            }
            session.Dispose();

            // Stopping the transport drops the server connection, so IsConnectedToServer is false
            // before the endpoints change.
            NetworkSession.StopFalconPeerIfStarted();
            Assert.False(NetworkSession.IsConnectedToServer);
            // New local ports with the same server endpoint, followed by a connect, show that the
            // transport starts again on the new ports.
            NetworkSession.SetEndPoints(World.NewPort(), World.NewPort(), new IPEndPoint(IPAddress.Loopback, World.ServerPort));
            NetOperationResult<object> result = null;
            NetworkSession.ConnectToServerAsync(r => result = r);
            Assert.True(harness.PumpUntil(() => result != null));
            Assert.True(result.Success);
        }
    }
}
