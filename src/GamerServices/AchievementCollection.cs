namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Achievements are not supported; the type holds nothing.
    /// </summary>
    public sealed class AchievementCollection
    {
    }
}
