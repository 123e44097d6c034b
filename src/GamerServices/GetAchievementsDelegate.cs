/*
 * Declares a callback that takes no arguments and returns an AchievementCollection.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    internal delegate AchievementCollection GetAchievementsDelegate();
}
