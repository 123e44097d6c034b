/*
 * Declares the handler signature for gamer-joined events, with sender and GamerJoinedEventArgs.
 */
namespace Microsoft.Xna.Framework.Net
{
    internal delegate void GamerJoinedHandler(object sender, GamerJoinedEventArgs e);
}
