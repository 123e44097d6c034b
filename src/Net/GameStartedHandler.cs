/*
 * Declares the handler signature for game-started events, with sender and GameStartedEventArgs.
 */
namespace Microsoft.Xna.Framework.Net
{
    internal delegate void GameStartedHandler(object sender, GameStartedEventArgs e);
}
