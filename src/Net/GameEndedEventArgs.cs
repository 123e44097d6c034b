/*
 * Event arguments for a game ending; they carry no data.
 */
using System;
namespace Microsoft.Xna.Framework.Net
{
    public class GameEndedEventArgs : EventArgs
    {
        public GameEndedEventArgs()
        {
        }
    }
}
