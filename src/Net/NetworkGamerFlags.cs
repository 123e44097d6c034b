using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Flag values are powers of two, so several can be combined in one serialized byte.
    /// </summary>
    [Flags]
    internal enum NetworkGamerFlags : byte
    {
        None = 0,

        IsGuest = 1,//serilzied, as we can't access SignedInGamer, but can access NetworkGamer
        IsHost = 2,
        IsReady = 4,
        IsHidden = 8
    }
}
