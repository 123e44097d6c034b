using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    // delegate will be implemented in trial/guide module - it will find gamer based
    // on the passed gamertag - gamer must be signed in to begin with, if not
    // do not bother using a signed in gamer, cause she's never going to get the achievements

    internal delegate void AwardAchievementDelegate(String achievementId, double percentageComplete);
}
