// The game server stand-in: a plain stand-in for the game's own server, so the library's server
// jobs run. This is its command line: it starts the server and runs until Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace GameServerStandIn
{
    public static class Program
    {
        private const string Usage = "usage: GameServer [--port 37897] [--game-version N] [--ticker TEXT]";

        public static int Main(string[] args)
        {
            int port = 37897;
            ushort gameVersion = 0;
            string tickerText = null;

            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        if (value == null || !int.TryParse(value, out port) || port < 0 || port > ushort.MaxValue)
                            return Fail("--port needs a number from 0 to 65535");
                        i++;
                        break;
                    case "--game-version":
                        if (value == null || !ushort.TryParse(value, out gameVersion))
                            return Fail("--game-version needs a number from 0 to 65535");
                        i++;
                        break;
                    case "--ticker":
                        if (value == null)
                            return Fail("--ticker needs a text");
                        tickerText = value;
                        i++;
                        break;
                    case "-h":
                    case "--help":
                        Console.WriteLine(Usage);
                        return 0;
                    default:
                        return Fail("unknown argument " + args[i]);
                }
            }

            var server = new GameServer(port, gameVersion, tickerText);
            try
            {
                server.Start();
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine("GameServer: " + ex.Message);
                return 1;
            }

            using (var stopRequested = new ManualResetEventSlim(false))
            {
                Action<PosixSignalContext> onSignal = context =>
                {
                    context.Cancel = true;
                    stopRequested.Set();
                };

                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
                {
                    Console.WriteLine("Game server stand-in listening on 127.0.0.1:" + server.Port
                        + " (game version " + gameVersion + "); Ctrl+C stops it.");
                    stopRequested.Wait();
                }
            }

            server.Stop();
            Console.WriteLine("Game server stand-in stopped.");
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("GameServer: " + message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
