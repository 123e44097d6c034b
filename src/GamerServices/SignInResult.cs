namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Specifies a sign-in result.
    /// </summary>
    public enum SignInResult
    {
        /// <summary>
        /// Indicates the sign-in request failed.
        /// </summary>
        Failed = 0,

        /// <summary>
        /// Indicates the requested user was signed in and was not signed in online.
        /// </summary>
        SignedInLocally = 1,

        /// <summary>
        /// Indicates the requested user was signed in online - as for PC this will always be set
        /// because PC has no offline mode.
        /// </summary>
        SignedInOnline = 2,
    }
}
