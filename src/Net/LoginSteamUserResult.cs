namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Used by LoginSteamUser method of GamerServicesDispatcher to indiciate success or otherwise of
    /// attempting to auto login the spceific steam user.
    /// </summary>
    public enum LoginSteamUserResult
    {
        /// <summary>
        /// login steam user failed because the steam user was unknown
        /// </summary>
        UnknownSteamUser = 0,

        /// <summary>
        /// a non-recoverable error ocurred, this is not to be used if the user entered wrong password.
        /// </summary>
        Failed = 1,

        /// <summary>
        /// Login succeeded.
        /// </summary>
        Success = 2
     }
}
