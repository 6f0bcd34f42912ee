// The host's stand-in: starts the app headless (to be written).
namespace TalkHost
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
