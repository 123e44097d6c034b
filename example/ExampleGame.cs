/*
 * Runs a command-line, two-player exchange. Initialize sets the end points from the arguments and
 * signs in a stored gamer, creating that gamer first if it is not stored. Sign-in then hosts a
 * system-link session or joins the first one found, and the async callback sets session. Update
 * sends one greeting once a remote gamer appears, and exits after printing the first data it
 * receives.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Example
{
    /// <summary>
    /// Signs a gamer in against the game server, hosts or joins a system-link session, sends one
    /// line of game data, prints the line the other side sent, and exits.
    /// Arguments: host|join GAMERTAG PASSWORD LOCALPORT REMOTEPORT [SERVERPORT]
    /// </summary>
    public class ExampleGame : Game
    {
        readonly GraphicsDeviceManager graphics;
        readonly string[] args;
        /// <summary>
        /// Filled by the third callback given to Guide.HookUpUICallbacks. Initialize calls Find on
        /// it right after ShowSignIn, so that callback must have run by then.
        /// </summary>
        List<StoredGamer> storedGamers;
        NetworkSession session;
        /// <summary>
        /// Makes the greeting go out only once, even though Update runs every frame.
        /// </summary>
        bool sent;

        public ExampleGame(string[] args)
        {
            graphics = new GraphicsDeviceManager(this);
            this.args = args;
        }

        protected override void Initialize()
        {
            Components.Add(new GamerServicesComponent(this));
            Guide.HookUpUICallbacks(
                (position, text) => Console.WriteLine(text),
                (icon, title, text) => Console.WriteLine(title + ": " + text),
                gamers => storedGamers = gamers);
            // Without a sixth argument the server port falls back to 37897, and the server is
            // always reached on the loopback address.
            int serverPort = args.Length > 5 ? int.Parse(args[5]) : 37897;
            NetworkSession.SetEndPoints(int.Parse(args[3]), int.Parse(args[4]), new IPEndPoint(IPAddress.Loopback, serverPort));

            Guide.ShowSignIn(1, false);
            StoredGamer stored = storedGamers.Find(g => g.Gamertag == args[1]);
            if (stored == null)
                Guide.CreateGamer(args[1], args[1] + "@example.org", args[2], true, false, null, null, (created, reason) =>
                {
                    if (created == null)
                        Exit();
                    else
                        SignIn(created);
                });
            else
                SignIn(stored);
            base.Initialize();
        }

        void SignIn(StoredGamer gamer)
        {
            Guide.SignInGamer(gamer, args[2], "en", (result, reason) =>
            {
                if (result == SignInResult.Failed)
                    Exit();
                else if (args[0] == "host")
                    NetworkSession.CreateAsync(NetworkSessionType.SystemLink, 1, 2, 0, null, created => session = created.ReturnValue, null);
                else
                    NetworkSession.FindAsync(NetworkSessionType.SystemLink, 1, null, found =>
                    {
                        // When no system-link session is found there is nothing to join, so the
                        // game exits; otherwise it joins the first one listed.
                        if (found.Count == 0)
                            Exit();
                        else
                            NetworkSession.JoinAsync(found[0], (joinResult, joined, failReason) => session = joined);
                    });
            });
        }

        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (session == null)
                return;
            session.Update();

            LocalNetworkGamer gamer = session.LocalGamers[0];
            if (!sent && session.RemoteGamers.Count > 0)
            {
                PacketWriter writer = new PacketWriter();
                // One byte is written per UTF-8 byte of the text, so "Hello from ann" puts 14
                // bytes after the writer's header.
                foreach (byte b in Encoding.UTF8.GetBytes("Hello from " + gamer.Gamertag))
                    writer.WriteByte(b);
                gamer.SendData(writer, SendDataOptions.ReliableInOrder);
                sent = true;
            }
            if (gamer.IsDataAvailable)
            {
                PacketReader reader = new PacketReader();
                NetworkGamer sender;
                // The array is sized by the count ReceiveData returns, and the loop reads exactly
                // that many bytes back out of reader.
                byte[] line = new byte[gamer.ReceiveData(reader, out sender)];
                for (int i = 0; i < line.Length; i++)
                    line[i] = reader.ReadByte();
                Console.WriteLine(sender.Gamertag + " says: " + Encoding.UTF8.GetString(line));
                session.Send();
                Exit();
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            base.Draw(gameTime);
        }

        public static void Main(string[] args)
        {
            using (ExampleGame game = new ExampleGame(args))
                game.Run();
        }
    }
}
