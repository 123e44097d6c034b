/*
 * Signed-in gamer collection whose FirstNonGuestSignedInGamer returns the first non-guest in
 * enumeration order, or null if every gamer is a guest or there are none.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public class SignedInGamerCollection : GamerCollection<SignedInGamer>
    {
        internal SignedInGamer FirstNonGuestSignedInGamer
        {
            get
            {
                foreach (SignedInGamer gamer in this)
                {
                    if (!gamer.IsGuest)
                        return gamer;
                }
                return null;
            }
        }
    }
}
