namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// This delegate should be used to display a message to the user.
    /// </summary>
    /// <param name="icon">Icon to display.</param>
    /// <param name="title">Title of the message.</param>
    /// <param name="msg">Message to display.</param>
    public delegate void MessageDelegate(MessageBoxIcon icon, string title, string msg);
}
