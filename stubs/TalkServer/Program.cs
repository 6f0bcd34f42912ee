// The local server standing in for Talk's and TALK's HTTP services (to be written).
namespace TalkServer
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
