namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// GamerPrivilegeSetting mode specifies who can interact with a gamer.
    /// </summary>
    public enum GamerPrivilegeSetting
    {
        /// <summary>
        /// Blocked mode prevents the current gamer from participating in multiplayer 
        /// sessions or exchanging any unnecessary data with others.
        /// </summary>
        Blocked = 0,

        /// <summary>
        /// Everyone mode allows a gamer to interact with anyone and exchange any necessary data.
        /// </summary>
        Everyone = 1,

        /// <summary>
        /// FriendsOnly mode allows a gamer to interact with gamers who are on their 
        /// friends list and exchange limited data with others.
        /// </summary>
        FriendsOnly = 2
    }
}
