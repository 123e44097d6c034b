/*
 * Event arguments for a game starting; they carry no data.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public class GameStartedEventArgs : EventArgs
    {
        public GameStartedEventArgs()
        {
        }
    }
}
