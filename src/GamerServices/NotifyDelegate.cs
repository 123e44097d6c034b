/*
 * Declares a callback that takes a notification position and message text.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public delegate void NotifyDelegate(NotificationPosition pos, string msg);
}
