namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Where a notification is shown on screen. The values are implicit, starting with BottomCenter
    /// as 0.
    /// </summary>
    public enum NotificationPosition
    {
        BottomCenter,

        BottomLeft,

        BottomRight,

        TopCenter,

        TopLeft,

        TopRight
    }
}
