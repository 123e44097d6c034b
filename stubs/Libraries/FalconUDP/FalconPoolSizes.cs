// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
namespace FalconUDP
{
    /// <summary>
    /// Pool sizes for a FalconPeer. The stand-in keeps only a small pool, so this holds nothing.
    /// </summary>
    public class FalconPoolSizes
    {
        public static readonly FalconPoolSizes Default = new FalconPoolSizes();
    }
}
