namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Provides values for the types of icons that can be displayed in a message box.
    /// </summary>
    public enum MessageBoxIcon
    {
        /// <summary>
        /// Alert icon.
        /// </summary>
        Alert,
        /// <summary>
        /// Error icon.
        /// </summary>
        Error,
        /// <summary>
        /// No icon.
        /// </summary>
        None,
        /// <summary>
        /// Warning icon.
        /// </summary>
        Warning
    }
}
