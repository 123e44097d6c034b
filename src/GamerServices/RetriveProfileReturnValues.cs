/*
 * Pairs the result of a profile request with the sign-in values returned alongside it.
 */
using Microsoft.Xna.Framework.Net;

namespace Microsoft.Xna.Framework.GamerServices
{
    class RetriveProfileReturnValues
    {
        public RequestProfileResult RequestProfileResult;
        public SignInReturnValues SignReturnValues;
    }
}
