namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Called when the server finished logging the steam user on, with the input data.
    /// </summary>
    public delegate void LoginSteamUserCallback(LoginSteamUserResult result);
}
