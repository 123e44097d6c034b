/*
 * Runs a second game instance that a test drives through standard input and watches through
 * standard output. A background thread queues each input line. The main loop runs every queued
 * command through Run, then pumps the Harness and calls Report, roughly every five milliseconds.
 * Run maps a command's first word to a library call, and sessions it hosts or joins go through
 * Watch so the harness pumps them and their events get printed. Report prints only what changed
 * since its last pass: new notifications, received data and ready states.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Peer
{
    /// <summary>
    /// Another machine for the session tests: a game in its own process, driven by one command a
    /// line on standard input. It prints what it sees, one event a line, on standard output.
    /// </summary>
    public static class Program
    {
        static Harness harness;
        /// <summary>
        /// Last ready state printed for each gamer, so Report prints a line only when a gamer is
        /// first seen or the state changes.
        /// </summary>
        static readonly Dictionary<NetworkGamer, bool> readyShown = new Dictionary<NetworkGamer, bool>();
        /// <summary>
        /// How many harness notifications have already been printed.
        /// </summary>
        static int notificationsShown;
        /// <summary>
        /// Sessions from the latest find; join takes the first of them.
        /// </summary>
        static AvailableNetworkSessionCollection found;

        public static void Main(string[] args)
        {
            // With "unstarted", no Harness and so no GamerServicesComponent is created. The
            // sign-in call is made bare, and the type of any exception is printed before exiting.
            if (args.Length > 0 && args[0] == "unstarted")
            {
                try { Guide.ShowSignIn(1, false); }
                catch (Exception e) { Print(e.GetType().Name); }
                return;
            }
            harness = new Harness();
            var commands = new BlockingCollection<string>();
            // Console.ReadLine blocks, so it runs on its own thread while the main loop keeps
            // pumping. End of input queues exit, so the process ends when the test closes standard
            // input.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    commands.Add(line);
                commands.Add("exit");
            }) { IsBackground = true }.Start();

            while (true)
            {
                string command;
                // Every waiting command runs before the next pump, in the order it was sent.
                while (commands.TryTake(out command))
                {
                    if (command == "exit")
                        return;
                    Run(command.Split(' '));
                }
                harness.Pump();
                Report();
                Thread.Sleep(5);
            }
        }

        static void Print(string line)
        {
            // Flushing each line lets the test's line reader see it at once rather than when a
            // buffer fills.
            Console.WriteLine(line);
            Console.Out.Flush();
        }

        static void Run(string[] args)
        {
            // The session is read once before the switch. Commands split on single spaces, the
            // first word picks the call, and an unknown word does nothing.
            NetworkSession session = harness.Session;
            switch (args[0])
            {
                case "ports":
                    NetworkSession.SetEndPoints(int.Parse(args[1]), int.Parse(args[2]), new IPEndPoint(IPAddress.Loopback, int.Parse(args[3])));
                    break;
                case "name":
                    NetworkSession.SetUniqueGameName(args[1]);
                    break;
                case "version":
                    NetworkSession.SetGameVersion(ushort.Parse(args[1]));
                    break;
                case "signin":
                    Print("signedin " + harness.SignIn(args[1], args[2]));
                    break;
                case "host":
                    NetworkSessionProperties properties = new NetworkSessionProperties();
                    properties[0] = 5;
                    // Slot 0 is set to 5, so a find on the other side prints 5 for it. The second
                    // word is the session type, the third is parsed as an int, and a fourth word,
                    // if present, is passed as the last argument.
                    NetworkSession.CreateAsync(Enum.Parse<NetworkSessionType>(args[1]), 1, int.Parse(args[2]), 0, properties, result =>
                    {
                        if (result.Success)
                            Watch(result.ReturnValue);
                        Print(result.Success ? "hosted" : "hostfailed " + result.NonSuccessMessage);
                    }, args.Length > 3 ? args[3] : null);
                    break;
                case "find":
                    // Prints a found line with the count, then one session line per result. A null
                    // result counts as zero.
                    NetworkSession.FindAsync(Enum.Parse<NetworkSessionType>(args[1]), 1, null, sessions =>
                    {
                        found = sessions;
                        Print("found " + (found == null ? 0 : found.Count));
                        foreach (AvailableNetworkSession s in found ?? Enumerable.Empty<AvailableNetworkSession>())
                            Print("session " + s.HostGamertag + " " + s.CurrentGamerCount + " " + s.OpenPublicGamerSlots + " " + s.HasPassword + " " + s.SessionProperties[0]);
                    });
                    break;
                case "join":
                    // Joins the first session of the last find, so a find must come first.
                    NetworkSession.JoinAsync(found[0], (result, joined, reason) =>
                    {
                        if (joined != null)
                            Watch(joined);
                        Print("joined " + result + " " + reason);
                    }, 0, args.Length > 1 ? args[1] : null);
                    break;
                case "send":
                    // The words after send are joined back with spaces and written byte by byte as
                    // UTF-8, which Report on the receiving side turns back into text.
                    PacketWriter writer = new PacketWriter();
                    foreach (byte b in Encoding.UTF8.GetBytes(string.Join(" ", args.Skip(1))))
                        writer.WriteByte(b);
                    session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
                    break;
                case "ready":
                    session.LocalGamers[0].IsReady = true;
                    break;
                case "start":
                    session.StartGame();
                    break;
                case "end":
                    session.EndGame();
                    break;
                case "resetready":
                    session.ResetReady();
                    break;
                case "remove":
                    session.AllGamers.First(g => g.Gamertag == args[1]).Machine.RemoveFromSession();
                    break;
                case "dispose":
                    session.Dispose();
                    // Cleared so Pump and Report stop touching the disposed session.
                    harness.Session = null;
                    break;
                case "lost":
                    session.SimulateNetworkLost();
                    break;
            }
        }

        static void Watch(NetworkSession session)
        {
            // Makes this the session the harness pumps and Report reads. The gamerjoined line also
            // shows whether the new gamer is host and who hosts now.
            harness.Session = session;
            session.GamerJoined += (s, e) => Print("gamerjoined " + e.Gamer.Gamertag + " " + e.Gamer.IsHost + " " + session.Host.Gamertag);
            session.GamerLeft += (s, e) => Print("gamerleft " + e.Gamer.Gamertag);
            session.GameStarted += (s, e) => Print("gamestarted");
            session.GameEnded += (s, e) => Print("gameended");
            session.SessionEnded += (s, e) => Print("sessionended " + e.EndReason);
        }

        static void Report()
        {
            // Starts where the last pass stopped, so each notification prints once.
            for (; notificationsShown < harness.Notifications.Count; notificationsShown++)
                Print("notify " + harness.Notifications[notificationsShown]);

            NetworkSession session = harness.Session;
            if (session == null || session.IsDisposed)
                return;
            foreach (LocalNetworkGamer gamer in session.LocalGamers)
            {
                PacketReader reader = new PacketReader();
                while (gamer.IsDataAvailable)
                {
                    NetworkGamer sender;
                    // ReceiveData returns the received length, which sizes the buffer that the
                    // reader's bytes are copied into.
                    byte[] data = new byte[gamer.ReceiveData(reader, out sender)];
                    for (int i = 0; i < data.Length; i++)
                        data[i] = reader.ReadByte();
                    Print("data " + sender.Gamertag + " " + Encoding.UTF8.GetString(data));
                }
            }
            foreach (NetworkGamer gamer in session.AllGamers)
            {
                bool shown;
                // A gamer seen for the first time, or whose ready state changed, gets a line that
                // also shows the session-wide IsEveryoneReady.
                if (!readyShown.TryGetValue(gamer, out shown) || shown != gamer.IsReady)
                {
                    readyShown[gamer] = gamer.IsReady;
                    Print("ready " + gamer.Gamertag + " " + gamer.IsReady + " " + session.IsEveryoneReady);
                }
            }
        }
    }
}
