using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Use this delegate to subscribe to receive server statistics in cluding the ticker update, and the number of profiles
    /// currently logged in (gamers)
    /// </summary>
    /// <param name="numOfProfilesSignedIn">Total number of profiles logged in (signed in gamers)</param>
    /// <param name="numOfOnlineGames">Total games that are available to join</param>
    /// <param name="tickerText">news ticker text that is suggested to be showns somewhere in game 
    /// Should be polled for every 60 seconds atleast - you should then trigger code that will update
    /// the UI - to indicate chat message has been recieved.</param>
    /// <param name="chatMsgAgeInSeconds">Seconds since last post</param>
    /// <param name="secondsUntilNextBonusHour">e.g 60 seconds until next bonus hour - a helper
    /// method can mess around with formating - stuff like this 60 seconds becomes 1 second.</param>
    public delegate void ServerStatisticsCallback(int numOfProfilesSignedIn, int numOfOnlineGames, String tickerText, float chatMsgAgeInSeconds, int secondsUntilNextBonusHour);
}
