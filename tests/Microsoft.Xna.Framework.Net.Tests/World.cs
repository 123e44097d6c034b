using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Peer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.Xna.Framework.Net.Tests
{
    /// <summary>
    /// What every test shares: one game per process (gamer services start once), the game
    /// server stand-in on its own port, and gamers.cache in a folder of this run.
    /// </summary>
    static class World
    {
        public const int ServerPort = 47897;
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "xna-net-tests-" + Environment.ProcessId);
        public static readonly Harness Harness;
        public static readonly GameServerStandIn.GameServer Server;
        static int nextPort = 48000;

        /// <summary>
        /// The ports Fresh gave this process's game: its own, and the one it discovers on.
        /// </summary>
        public static int LocalPort, RemotePort;
        static int nextTag;

        static World()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
            Harness = new Harness();
            Server = new GameServerStandIn.GameServer(ServerPort, 259, "news");
            Server.Start();
        }

        public static string GamersCachePath
        {
            get { return Velrovia.IO.ApplicationData.GetFullPath("gamers.cache"); }
        }

        /// <summary>
        /// A port no earlier test used.
        /// </summary>
        public static int NewPort()
        {
            return nextPort++;
        }

        /// <summary>
        /// A gamertag no earlier test used, so the server's accounts don't get in the way.
        /// </summary>
        public static string NewTag(string name)
        {
            return name + (nextTag++) + "_" + Environment.ProcessId % 1000;
        }

        /// <summary>
        /// A game server of the test's own, for counts that no other test touches.
        /// </summary>
        public static GameServerStandIn.GameServer NewServer(string tickerText = "news")
        {
            GameServerStandIn.GameServer server = new GameServerStandIn.GameServer(NewPort(), 259, tickerText);
            server.Start();
            return server;
        }

        /// <summary>
        /// Ends what an earlier test left behind, and points the library at the server.
        /// </summary>
        public static Harness Fresh(int serverPort = ServerPort)
        {
            Harness h = Harness;
            if (h.Session != null && !h.Session.IsDisposed)
                h.Session.Dispose();
            h.Session = null;
            while (Gamer.SignedInGamers.Count > 0)
                Guide.SignOut(Gamer.SignedInGamers[0]);
            Guide.StopSignIn();
            Guide.SimulateOffline = false;
            NetworkSession.StopFalconPeerIfStarted();
            File.Delete(GamersCachePath);
            h.Notifications.Clear();
            h.Messages.Clear();
            LocalPort = NewPort();
            RemotePort = NewPort();
            NetworkSession.SetEndPoints(LocalPort, RemotePort, new IPEndPoint(IPAddress.Loopback, serverPort));
            NetworkSession.SetUniqueGameName("Tests");
            NetworkSession.SetGameVersion(259);
            return h;
        }
    }

    /// <summary>
    /// Another machine: the Peer program in its own process, driven one command a line. While
    /// the test waits for its output, this process's game keeps pumping.
    /// </summary>
    sealed class PeerProcess : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public PeerProcess(string name, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Peer.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(World.ConfigFolder, name);
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (lines) lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Another machine with its own ports, for this game and the test server, with an
        /// online gamer signed in.
        /// </summary>
        public static PeerProcess SignedIn(string gamertag, int localPort, int remotePort, string gameName = "Tests", int version = 259, int serverPort = World.ServerPort)
        {
            PeerProcess peer = new PeerProcess(gamertag);
            peer.Send("ports " + localPort + " " + remotePort + " " + serverPort);
            peer.Send("name " + gameName);
            peer.Send("version " + version);
            peer.Send("signin " + gamertag + " pw");
            Assert.Equal("signedin SignedInOnline", peer.WaitFor("signedin"));
            return peer;
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Takes the first line not taken yet that starts with the text, or null when none came
        /// in time.
        /// </summary>
        public string WaitFor(string start, int milliseconds = 15000)
        {
            string found = null;
            World.Harness.PumpUntil(() =>
            {
                lock (lines)
                {
                    found = lines.Find(l => l.StartsWith(start));
                    if (found != null)
                        lines.Remove(found);
                }
                return found != null;
            }, milliseconds);
            return found;
        }

        public void Dispose()
        {
            try
            {
                Send("exit");
                if (!process.WaitForExit(5000))
                    process.Kill();
            }
            catch (Exception)
            {
            }
        }
    }
}
