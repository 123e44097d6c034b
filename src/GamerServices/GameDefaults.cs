/*
 * Sealed defaults type with only an empty public constructor and no state.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class GameDefaults
    {
        public GameDefaults()
        { }
    }
}
