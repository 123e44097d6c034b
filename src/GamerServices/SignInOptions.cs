using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Custom options that can be used to specialize sign-in for the game.
    /// </summary>
    /// <remarks>This type can be used in bitwise combination with other values of the same type.</remarks>
    [Flags]
    public enum SignInOptions
    {
        /// <summary>
        /// Indicates the game requires a single player to sign in.
        /// GamerServices will select the first available player.
        /// </summary>
        /// <remarks>This method is now deprecated, use null list if you do not want the user to select gamers.</remarks>
        None = 0,

        /// <summary>
        /// Do not show any other dialogs while the sign-in screen is visible.
        /// </summary>
        Hidden = 128
    }
}
