using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Peer
{
    /// <summary>
    /// A game that uses the library the way its users do: a MonoGame Game with a
    /// GamerServicesComponent, whose components and session are pumped here instead of by
    /// Game.Run. It records what the library shows the player.
    /// </summary>
    public sealed class Harness
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TimeSpan lastPump;

        public readonly Game Game = new Game();
        public readonly List<string> Notifications = new List<string>();
        public readonly List<string> Messages = new List<string>();
        public List<StoredGamer> SignInList;
        public NetworkSession Session;

        public Harness()
        {
            Game.Components.Add(new GamerServicesComponent(Game));
            Guide.HookUpUICallbacks(
                (pos, text) => Notifications.Add(text),
                (icon, title, text) => Messages.Add(title + ": " + text),
                gamers => SignInList = gamers);
        }

        public void Pump()
        {
            TimeSpan now = clock.Elapsed;
            GameTime gameTime = new GameTime(now, now - lastPump);
            lastPump = now;
            foreach (IUpdateable component in Game.Components.OfType<IUpdateable>().ToList())
            {
                if (component.Enabled)
                    component.Update(gameTime);
            }
            if (Session != null && !Session.IsDisposed)
                Session.Update();
        }

        /// <summary>
        /// Pumps until the condition holds; false when it did not within the time.
        /// </summary>
        public bool PumpUntil(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                if (waited.ElapsedMilliseconds > milliseconds)
                    return false;
                Pump();
                Thread.Sleep(5);
            }
            return true;
        }

        public void PumpFor(int milliseconds)
        {
            PumpUntil(() => false, milliseconds);
        }

        /// <summary>
        /// Shows sign-in and signs the gamer in, creating it on the server first when it is not
        /// stored yet. Returns the sign-in result.
        /// </summary>
        public SignInResult SignIn(string gamertag, string password)
        {
            Guide.StopSignIn();
            Guide.ShowSignIn(1, false);
            StoredGamer stored = SignInList.Find(g => g.Gamertag == gamertag);
            if (stored == null)
            {
                bool created = false;
                Guide.CreateGamer(gamertag, gamertag + "@example.org", password, true, true, null, null, (gamer, reason) => { stored = gamer; created = true; });
                PumpUntil(() => created);
            }
            SignInResult? result = null;
            Guide.SignInGamer(stored, password, "en", (r, reason) => result = r);
            PumpUntil(() => result.HasValue);
            return result ?? SignInResult.Failed;
        }
    }
}
