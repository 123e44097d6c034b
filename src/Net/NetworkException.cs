using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Thrown when the transport fails, such as when it cannot start.
    /// </summary>
    public class NetworkException : Exception
    {
        public NetworkException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
