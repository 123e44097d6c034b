/*
 * Pairs a Steam user login result with the sign-in values returned alongside it.
 */
using Microsoft.Xna.Framework.Net;

namespace Microsoft.Xna.Framework.GamerServices
{
    class SignInSteamUserReturnValues
    {
        public SignInReturnValues SignInReturnValues;
        public LoginSteamUserResult LoginSteamUserResult;
    }
}
