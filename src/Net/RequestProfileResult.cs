namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Returned to the ForgotProfile delegage codes 1 and 2 are handled by the trial in game - with game reg info filled in.
    /// The other two, are ussed to show the odd few message boxes, the guide does.
    /// </summary>
    public enum RequestProfileResult
    {

        /// <summary>
        /// Unknown gamerTag. (Guide will display error message, and return to calling dialog) 
        /// </summary>
        UnkownGamer = 0,

        /// <summary>
        /// email address was/is not stored with gamer - the trial author will need to have support email/ web url handy
        /// to request profile name.
        /// </summary>
        NoEmailAddress = 1,

        /// <summary>
        /// Email request sent requires immediate handling by author (tell gamer you have good rpobelmn
        /// opening profile store, will email it to him shortly, close store and put up optional link
        /// to game registration website, for the user can reg his profle.)
        /// </summary>
        EmailSent = 2,

        /// <summary>
        /// Sucessfully requested profile, just need to store the results and open the signin UI - guide responsiblity after
        /// that
        /// </summary>
        Success = 3,

        /// <summary>
        /// using the sample game as a mockup, handle differenty - we need to tell gamer they must
        /// choose a profile name, which we did not "capture" at sample sign in dialog
        /// </summary>
        ProfileNameRequried = 4, //sample game only - signin dialog did not ask for profilename.


        /// <summary>
        /// Some other failure - generic message box messsage
        /// </summary>
        OtherFailure = 5
    }
}
