using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class GamerProfile : IDisposable
    {

        /// <summary>
        /// The finalizer and Dispose both go through Dispose(Boolean). Dispose suppresses
        /// finalization so that cleanup runs only once.
        /// </summary>
        ~GamerProfile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of the resources used by this instance.
        /// </summary>
        /// <param name="disposing">If true, managed resources should be disposed.</param>
        private void Dispose(Boolean disposing)
        {
        }

        // ctor
        public GamerProfile()
        {
        }
    }
}
