namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Base of every gamer: signed in on this machine, or taking part in a network session.
    /// </summary>
    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        public string Gamertag { get; internal set; }

        public string DisplayName { get; internal set; }

        /// <summary>
        /// The gamers signed in on this machine, in the order they signed in.
        /// </summary>
        public static SignedInGamerCollection SignedInGamers
        {
            get { return signedInGamers; }
        }

        /// <summary>
        /// The number of signed-in gamers that did not sign in Hidden.
        /// </summary>
        internal static int GetNonHiddenCount()
        {
            int count = 0;
            foreach (SignedInGamer gamer in signedInGamers)
            {
                if (!gamer.IsHidden)
                    count++;
            }
            return count;
        }

        public override string ToString()
        {
            return Gamertag;
        }
    }
}
