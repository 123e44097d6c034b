using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// This call back is intended to be used in your own game to show sign in UI.
    /// </summary>
    public delegate void ShowSignInFunc(List<StoredGamer> gamers);
}
