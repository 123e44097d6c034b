/*
 * Declares the handler signature for host-changed events, with sender and HostChangedEventArgs.
 */
namespace Microsoft.Xna.Framework.Net
{
    internal delegate void HostChangedHandler(object sender, HostChangedEventArgs e);
}
