namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Represents an XNA storage gamer profile.
    /// </summary>
    public class StoredGamer
    {
        /// <summary>
        /// Internal option bits; not exposed through the public surface.
        /// </summary>
        internal int Options;

        /// <summary>
        /// The gamertag of the user.
        /// </summary>
        public string Gamertag { get; internal set; }

        /// <summary>
        /// The associated data. You must write this back with the StorageSignedInGamer.Write()
        /// method to persist the data you want to store.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Not used by XNA, this is tag that can be used to temporarily store any data you feel
        /// is appropriate for this object.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Creates a new instance of StoredGamer.
        /// </summary>
        public StoredGamer()
        {
        }
    }
}
