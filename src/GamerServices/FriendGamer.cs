/*
 * Public friend gamer type that adds nothing to its Gamer base.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public class FriendGamer : Gamer
    {
        public FriendGamer()
        { }
    }
}
