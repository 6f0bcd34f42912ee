// The host's stand-in: the start program. `TalkHost.exe` starts Talk.App, `TalkHost.exe chat`
// starts TALK.App, on the headless platform stand-in. It prints each page that becomes visible and
// each alert, and takes from its input the alerts' answers and the console's commands (Console.cs),
// until the input ends or `quit`.
using System;
using System.Threading;
using Xamarin.Forms;

namespace TalkHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool chat = args.Length > 0 && args[0] == "chat";
            Host host;
            try
            {
                host = Host.Launch(() => CreateApp(chat), Console.Out);
            }
            catch (Exception e)
            {
                Console.WriteLine("crash: " + e);
                return 1;
            }
            // A script's answer may come before its dialog: a line that is no command waits for one.
            int dialogWait = Console.IsInputRedirected ? 20000 : 0;
            new Thread(() =>
            {
                string line;
                while (!host.Ended.WaitOne(0) && (line = Console.In.ReadLine()) != null)
                    host.Input(line, dialogWait);
                host.EndOfInput();
            }) { IsBackground = true }.Start();
            host.Ended.WaitOne();
            Console.Out.Flush();
            // Threads the app started may still run; the run is over.
            Environment.Exit(host.Error == null ? 0 : 1);
            return 0;
        }

        /// <summary>The app to start, the chat's with its platform services.</summary>
        static Application CreateApp(bool chat)
        {
            if (!chat)
                return new Talk.App();
            ChatPlatform.Register();
            return new TALK.App();
        }
    }
}
