/*
 * Event arguments for a host change, holding both the new and the previous host gamer.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public class HostChangedEventArgs : EventArgs
    {
        public NetworkGamer NewHost { get; private set; }
        public NetworkGamer OldHost { get; private set; }

        public HostChangedEventArgs(NetworkGamer newHost, NetworkGamer oldHost)
        {
            NewHost = newHost;
            OldHost = oldHost;
        }
    }
}
