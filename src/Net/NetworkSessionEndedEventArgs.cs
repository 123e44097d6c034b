/*
 * Event arguments reporting why a network session ended, through a read-only end reason.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndReason EndReason { get; private set; }

        public NetworkSessionEndedEventArgs(NetworkSessionEndReason reason)
        {
            EndReason = reason;
        }
    }
}
