// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
namespace FalconUDP
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
    }
}
