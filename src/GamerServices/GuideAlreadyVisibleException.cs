using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Thrown when the Guide is asked to show while it is already visible.
    /// </summary>
    public class GuideAlreadyVisibleException : Exception
    {
        public GuideAlreadyVisibleException()
        {
        }
    }
}
