using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TalkHost;
using TalkServer;
using Xamarin.Forms;

namespace Talk.Tests
{
    /// <summary>The local server for Talk's tests, in-process; Talk reaches it through TALK_SERVER.</summary>
    public sealed class TalkServerFixture : IDisposable
    {
        public readonly Server Server = Server.Start(0);

        public TalkServerFixture()
        {
            Server.Log = null;
            Environment.SetEnvironmentVariable("TALK_SERVER", "http://127.0.0.1:" + Server.Port);
        }

        public void Dispose()
        {
            Server.Stop();
            Environment.SetEnvironmentVariable("TALK_SERVER", null);
        }
    }

    /// <summary>Talk.App on the host's stand-in, and what a user does on it (the demo circuit's logins).</summary>
    public static class TalkSession
    {
        public const string AdminCode = "246813579-DEMO", AdminPassword = "admin123";
        public const string SpeakerCode = "135792468-DEMO", SpeakerPassword = "oratore1";

        /// <summary>
        /// Puts the shipped demo partition, changed by edit, in the data folder, as the server's
        /// copy that the next login opens.
        /// </summary>
        public static void SeedDemo(string folder, Action<JObject> edit)
        {
            string shipped = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Realms.Realm).Assembly.CodeBase).LocalPath), "Partitions", "DEMO.json");
            var data = JObject.Parse(File.ReadAllText(shipped));
            edit(data);
            Directory.CreateDirectory(Path.Combine(folder, "realm"));
            File.WriteAllText(Path.Combine(folder, "realm", "DEMO.json"), data.ToString());
        }

        /// <summary>The demo partition's Nord made without its Admin (Giorgio Neri), for the cases that need one without.</summary>
        public static void NordWithoutAdmin(JObject data)
        {
            ((JArray)data["Oratore"]).Last.Remove();
            data["Congregazione"][1]["Coordinatore"] = null;
        }

        /// <summary>What is written on the console while the action runs (the stand-ins print there).</summary>
        public static string ConsoleOutput(Action action)
        {
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try { action(); }
            finally { Console.SetOut(stdout); }
            return console.ToString();
        }

        /// <summary>Starts Talk.App on a data folder (a new empty one when null).</summary>
        public static Host StartTalk(string dataFolder = null) => Host.Start(() => new App(), dataFolder);

        /// <summary>The tabs of the main page, by title.</summary>
        public static string[] Tabs(this Host host) =>
            host.Run(() => ((TabbedPage)host.App.MainPage).Children.Select(p => p.Title).ToArray());

        /// <summary>Selects the tab of that title.</summary>
        public static void Tab(this Host host, string title) => host.Run(() =>
        {
            var main = (TabbedPage)host.App.MainPage;
            main.CurrentPage = main.Children.Single(p => p.Title == title);
        });

        /// <summary>Clicks the button of that text on the screen.</summary>
        public static void Click(this Host host, string text) =>
            host.Run(() => host.Find<Button>(b => b.Text == text && b.IsEnabled).First().SendClicked());

        /// <summary>Types the text into the entry of that placeholder on the screen.</summary>
        public static void Type(this Host host, string placeholder, string text) =>
            host.Run(() => host.Find<Entry>(e => e.Placeholder == placeholder).First().Text = text);

        /// <summary>
        /// Runs the action with the action sheet it opens dismissed by a touch beside it, which
        /// Android answers with null; then closes the host's own copy of that sheet.
        /// </summary>
        public static void Dismissing(this Host host, Action action)
        {
            var touch = new object();
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(touch, Page.ActionSheetSignalName, (page, sheet) => sheet.SetResult(null));
            try { action(); }
            finally { MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(touch, Page.ActionSheetSignalName); }
            host.Answer("");
        }

        /// <summary>
        /// Impostazioni > code, password > Accedi, with answers queued for the alerts (e.g. "Accetto"
        /// for the privacy notice of a first login); waits until the login has ended.
        /// </summary>
        public static void Login(this Host host, string code, string password, params string[] answers)
        {
            host.Answer(answers);
            host.Tab("Impostazioni");
            host.Type("Codice fornito dal Coordinatore", code);
            host.Type("Password", password);
            host.Click("Accedi");
            host.WaitFor(() => host.Find<Button>(b => b.Text == "Accedi" && b.IsEnabled).Any()
                || host.Find<Button>(b => b.Text == "Esci").Any(), 20000);
        }
    }
}
