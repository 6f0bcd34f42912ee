using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Talk.Models;
using Talk.Views;
using TalkHost;
using Xamarin.Forms;
using Xunit;

namespace Talk.Tests
{
    // Issue 12: the Schemi and Programma tabs, notifications and reload, each job from Talk.App's
    // start on the host's stand-in, as the demo admin (Mario Rossi, Centro) or the plain speaker
    // (Luca Bianchi, Nord).
    [Collection("Forms")]
    public class ProgrammeJobTests : IClassFixture<TalkServerFixture>, IDisposable
    {
        readonly TalkServerFixture server;
        readonly string folder = Path.Combine(Path.GetTempPath(), "talk-" + Guid.NewGuid().ToString("N"));
        Host host;

        public ProgrammeJobTests(TalkServerFixture server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            host?.Stop();
            Environment.SetEnvironmentVariable("TALK_IDIOM", null);
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void Job38To40_SearchOutlinesSeeTheirSpeakersAndViewThePdf()
        {
            Start();
            host.Tab("Schemi");
            var page = One<DiscorsoView>();
            var search = One<SearchBar>();
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            host.WaitFor(() => Items(list).Count == 4);
            host.Run(() => { search.Text = "amicizia"; search.OnSearchButtonPressed(); });
            Assert.Equal(new[] { 1 }, host.Run(() => Items(list).Cast<Discorso>().Select(d => d.DiId).ToArray()));
            host.Run(() => { search.Text = "3"; search.OnSearchButtonPressed(); });
            Assert.Equal(new[] { 3 }, host.Run(() => Items(list).Cast<Discorso>().Select(d => d.DiId).ToArray()));
            host.Run(() => { search.Text = "999"; search.OnSearchButtonPressed(); });
            Assert.Empty(host.Run(() => Items(list)));
            host.Run(() => search.Text = "");
            Assert.Equal(4, host.Run(() => Items(list).Count));

            // 39: an outline's speakers.
            host.Run(() => list.SelectedItem = Items(list)[0]);
            host.WaitFor(() => host.Screen is TabbedPage t && ((NavigationPage)t.CurrentPage).CurrentPage is OratoreView);
            Assert.Equal(new[] { "Mario Rossi" }, Speakers());
            host.Run(() => ((NavigationPage)((TabbedPage)host.Screen).CurrentPage).PopAsync());

            // 40: the outline's PDF, from its own address in the data, lands in the cache.
            host.Run(() => Cell<Button>(list, 0, b => (b.ImageSource as FileImageSource)?.File == "icon_pdf").SendClicked());
            host.WaitFor(() => File.Exists(Path.Combine(folder, "cache", "1.pdf")) && !Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Any());
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "cache", "1.pdf")));
        }

        [Fact]
        public void Job39_OnATabletTheOutlinesSpeakersShowBesideTheList()
        {
            Environment.SetEnvironmentVariable("TALK_IDIOM", "Tablet");
            Start();
            host.Tab("Schemi");
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            host.WaitFor(() => Items(list).Count == 4);
            host.Run(() => list.SelectedItem = Items(list)[2]);
            host.WaitFor(() => host.Find<OratoreView>().Any());
            Assert.Equal(new[] { "Luca Bianchi" }, Speakers());
        }

        // ---- Helpers ----

        /// <summary>Starts Talk on the test's folder and logs in (the admin unless told).</summary>
        void Start(bool admin = true)
        {
            if (!File.Exists(Path.Combine(folder, "realm", "DEMO.json")))
                Seed(data => { });
            host = TalkSession.StartTalk(folder);
            host.Login(admin ? TalkSession.AdminCode : TalkSession.SpeakerCode, admin ? TalkSession.AdminPassword : TalkSession.SpeakerPassword, "Accetto");
            host.WaitFor(() => host.Tabs().Length == (admin ? 5 : 4));
        }

        /// <summary>The one view of type T on the screen that matches.</summary>
        T One<T>(Func<T, bool> match = null) where T : Element => host.Run(() => host.Find(match).Single());

        /// <summary>The speakers listed on the outline's speaker page on the screen.</summary>
        string[] Speakers() => host.Run(() => Items(host.Find<OratoreView>().Single().ListaOratori).Cast<OratoreDiscorso>().Select(o => o.Nominativo).ToArray());

        /// <summary>
        /// Puts the demo partition in the test's data folder, changed by edit; the outlines' PDF
        /// addresses point at the test's server.
        /// </summary>
        void Seed(Action<JObject> edit)
        {
            string shipped = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Realms.Realm).Assembly.CodeBase).LocalPath), "Partitions", "DEMO.json");
            var data = JObject.Parse(File.ReadAllText(shipped).Replace("127.0.0.1:8765", "127.0.0.1:" + server.Server.Port));
            edit(data);
            Directory.CreateDirectory(Path.Combine(folder, "realm"));
            File.WriteAllText(Path.Combine(folder, "realm", "DEMO.json"), data.ToString());
        }

        /// <summary>The view of type T that matches in row i of the list (call on the main thread).</summary>
        static T Cell<T>(ListView list, int i, Func<T, bool> match = null) where T : Element =>
            Tree(((ITemplatedItemsView<Cell>)list).TemplatedItems[i]).OfType<T>().First(e => match == null || match(e));

        static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(e.LogicalChildren.SelectMany(Tree));

        T Screen<T>() where T : Page => host.Run(() => host.Screen as T);

        static IList Items(ListView list) => list.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
    }
}
