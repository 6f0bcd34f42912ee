// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): the Talk code imports Realms.Logging
// but calls nothing in it; the namespace holds the log levels so that it exists.
namespace Realms.Logging
{
    public enum LogLevel
    {
        Info,
        Error
    }
}
