namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Presence is not supported, see GamerPresence.
    /// </summary>
    public enum GamerPresenceMode
    {
        None
    }
}
