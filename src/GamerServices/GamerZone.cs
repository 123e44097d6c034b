namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Provides values for the zone in which a guide video is filmed.
    /// </summary>
    public enum GamerZone : int
    {
        /// <summary>
        /// Family zone.
        /// </summary>
        Family = 0,
        /// <summary>
        /// Professional zone.
        /// </summary>
        Pro = 1,
        /// <summary>
        /// Recreation zone.
        /// </summary>
        Recreation = 2,
        /// <summary>
        /// Underground zone.
        /// </summary>
        Underground = 3,
        /// <summary>
        /// Unknown zone.
        /// </summary>
        Unknown = 4
    }
}
