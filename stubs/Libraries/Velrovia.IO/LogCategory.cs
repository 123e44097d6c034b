// Stand-in for the outside Velrovia.IO library: a small working replacement written from this project's callers.
namespace Velrovia.IO
{
    public enum LogCategory
    {
        User,
    }
}
