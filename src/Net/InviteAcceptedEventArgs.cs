/*
 * Event arguments for an accepted invite; they carry no data.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
     public class InviteAcceptedEventArgs: EventArgs
    {
         public InviteAcceptedEventArgs( )
        {
        }
    }
}
