/*
 * Declares the handler signature for gamer-left events, with sender and GamerLeftEventArgs.
 */
namespace Microsoft.Xna.Framework.Net
{
    internal delegate void GamerLeftHandler(object sender, GamerLeftEventArgs e);
}
