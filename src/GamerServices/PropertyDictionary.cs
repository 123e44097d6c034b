namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Leaderboard columns are not supported; the type holds nothing.
    /// </summary>
    public sealed class PropertyDictionary
    {
    }
}
