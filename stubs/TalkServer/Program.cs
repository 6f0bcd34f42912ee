// Start program of the local server that stands in for the servers the code calls (Server.cs):
// `mono TalkServer.exe` listens on 127.0.0.1, port TALK_SERVER_PORT (default 8765), prints each
// request it serves and runs until stopped (Ctrl+C).
using System;
using System.Threading;

namespace TalkServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = Server.Start(Server.PortSetting());
            Console.WriteLine("TalkServer on http://127.0.0.1:" + server.Port + "/ (data " + Server.Folder() + "); Ctrl+C stops it");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
