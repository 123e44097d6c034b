/*
 * Declares the handler signature for session-ended events, with NetworkSessionEndedEventArgs.
 */
namespace Microsoft.Xna.Framework.Net
{
    internal delegate void NetworkSessionEndedHandler(object sender, NetworkSessionEndedEventArgs e);
}
