/*
 * Declares the handler signature for game-ended events, with sender and GameEndedEventArgs.
 */
namespace Microsoft.Xna.Framework.Net
{
    internal delegate void GameEndedHandler(object sender, GameEndedEventArgs e);
}
