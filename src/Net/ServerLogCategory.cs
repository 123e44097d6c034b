namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Used to record logs on server about operations occuring in game
    /// for trouble shooting.
    /// </summary>
    public enum ServerLogCategory
    {
        /// <summary>
        /// things you wish are useful for messages
        /// </summary>
        Debug = 0,

        /// <summary>
        /// general infomration such as session now hosted and owned by someone
        /// </summary>
        Info = 1,

        /// <summary>
        /// Things that could cause problems, but wont actually.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// unexpected situations - generall human user stuff like can't connect to game.
        /// </summary>
        Error = 3,
    }
}
