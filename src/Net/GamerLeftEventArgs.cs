/*
 * Event arguments carrying the network gamer who left.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public class GamerLeftEventArgs : EventArgs
    {
        public NetworkGamer Gamer { get; private set; }

        public GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }
    }
}
