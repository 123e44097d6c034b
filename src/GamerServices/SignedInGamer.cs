using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Resources;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// A gamer signed in on this machine, and the profile kept for it in gamers.cache.
    /// </summary>
    public sealed class SignedInGamer : Gamer
    {
        public string Email { get; internal set; }

        /// <summary>
        /// The 48-byte password hash the server knows this gamer by.
        /// </summary>
        internal byte[] Code { get; set; }

        public bool SavePassword { get; set; }

        public bool SignInAutomatically { get; set; }

        public byte[] GamerData { get; set; }

        public bool IsGuest { get; internal set; }

        public bool IsSignedInToLive { get; internal set; }

        public SignInOptions SignInOptions { get; internal set; }

        public bool IsHidden
        {
            get { return (SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden; }
        }

        public static bool IsAnyGamerSignedInToLive
        {
            get
            {
                foreach (SignedInGamer gamer in SignedInGamers)
                {
                    if (gamer.IsSignedInToLive)
                        return true;
                }
                return false;
            }
        }

        internal static void AddSignedInGamer(SignedInGamer gamer)
        {
            SignedInGamers.AddGamer(gamer);
            Guide.Notify(NotificationPosition.BottomCenter, string.Format(Strings.GuideNotify_PlayerSignedIn, gamer.Gamertag));
        }

        /// <summary>
        /// Signs the gamer out. The server is told unless the gamer is a guest, or the sign-out
        /// comes from the connection to the server being lost.
        /// </summary>
        internal static void RemoveSignedInGamer(SignedInGamer gamer, bool connectionLost = false)
        {
            SignedInGamers.RemoveGamer(gamer);
            Guide.Notify(NotificationPosition.BottomCenter, string.Format(Strings.GuideNotify_PlayerSignedOut, gamer.Gamertag));

            if (!gamer.IsGuest && !connectionLost && NetworkSession.IsConnectedToServer)
                NetworkSession.SendLogoutMessage(gamer.Gamertag);
        }
    }
}
