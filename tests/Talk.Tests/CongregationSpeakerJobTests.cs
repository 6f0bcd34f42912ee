/*
 * Drives the app end to end through its congregation and speaker screens, one user job per test,
 * and checks both what the views show and what ends up in App.realmDataStore. Each test gets its
 * own temporary folder, may seed demo data into it, and then calls Start to log in. Every other
 * helper goes through host, so Start must come first. Views are read and changed through host.Run,
 * and results that arrive later are awaited with host.WaitFor. Alerts and action sheets are
 * answered by queuing replies with host.Answer before the click that raises them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Talk.Models;
using Talk.Models.Helper;
using Talk.Utils;
using Talk.Views;
using TalkHost;
using Xamarin.Forms;
using Xunit;

namespace Talk.Tests
{
    // The Congregazioni and Oratori tabs and the speaker page, each job from Talk.App's start
    // on the host's stand-in, logged in to the demo circuit, driven through the pages' own views.
    [Collection("Forms")]
    public class CongregationSpeakerJobTests : IClassFixture<TalkServerFixture>, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, unique folder
        /// that Dispose removes afterwards.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "talk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set only by Start; it stays null if a test fails before logging in, which is why Dispose
        /// uses ?.
        /// </summary>
        Host host;

        public void Dispose()
        {
            // The host is stopped before the folder is deleted, so its files are no longer held
            // open.
            host?.Stop();
            // A failed delete is ignored so that cleanup never hides the test's own result.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        // ---- Helpers ----

        void Start(string code, string password)
        {
            // Starts the app on the folder, which may already hold seeded data.
            host = TalkSession.StartTalk(folder);
            // The third argument is the reply to the alert that login raises.
            host.Login(code, password, "Accetto");
            // Login is finished once the tab bar has more than two tabs; the plain speaker's bar
            // has four.
            host.WaitFor(() => host.Tabs().Length > 2);
        }

        /// <summary>The demo partition as the server holds it, with a past and a future talk that Luca Bianchi (Nord) gives in Centro.</summary>
        void SeedTalks() => TalkSession.SeedDemo(folder, demo =>
            demo["Programma"] = new JArray(new[] { -30, 30 }.Select(days => JObject.FromObject(new Dictionary<string, object>
            {
                ["_partition"] = "DEMO", ["_id"] = "P" + days, ["Data"] = DateTimeOffset.Now.AddDays(days).ToString("o"),
                ["Congregazione"] = "CON001", ["CongregazioneEsterna"] = "CON002", ["Oratore"] = "ORA0002", ["Discorso"] = 3,
            }))));

        /// <summary>Selects the tab and returns its list once it is filled.</summary>
        ListView Open(string tab)
        {
            // The tab's list is empty until its ItemsSource is set, so the wait keeps rows from
            // being read too early.
            host.Tab(tab);
            host.WaitFor(() => host.Find<ListView>().Any(l => l.ItemsSource != null));
            return List();
        }

        /// <summary>
        /// Takes the first ListView the host finds, which is the page's main list (the speakers or
        /// outlines list after navigating).
        /// </summary>
        ListView List() => host.Run(() => host.Find<ListView>().First());

        /// <summary>The rows the list shows.</summary>
        List<T> Items<T>(ListView list) => host.Run(() =>
        {
            // Reads the rows through TemplatedItems, so it sees exactly what the list renders, in
            // its order.
            var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            // Each row is cast to T, so asking for the wrong model type throws
            // InvalidCastException.
            return Enumerable.Range(0, rows.Count).Select(i => (T)rows.ListProxy[i]).ToList();
        });

        /// <summary>
        /// Nominativo is the display name that the assertions compare, such as name followed by
        /// surname.
        /// </summary>
        List<string> Names(ListView list) => Items<Oratore>(list).Select(o => o.Nominativo).ToList();

        /// <summary>The page on top: the current page of the current tab (on a tablet, the detail).</summary>
        Page Top() => host.Run(() => host.Find<Page>().Last());

        /// <summary>
        /// Ordered by Data, so the talk seeded 30 days back comes before the one 30 days ahead;
        /// later assertions rely on this order.
        /// </summary>
        List<Programma> Talks() => host.Run(() => App.realmDataStore.vRealmDb.All<Programma>().OrderBy(p => p.Data).ToList());

        /// <summary>The element and its visible descendants.</summary>
        static IEnumerable<Element> Tree(Element e) => e is VisualElement v && !v.IsVisible ? Enumerable.Empty<Element>()
            : new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

        /// <summary>
        /// Matches on the end of ImageSource.ToString(), which for a file image reads like "File:
        /// icon_maps". First throws when no visible button carries the image.
        /// </summary>
        static Button WithImage(IEnumerable<Element> views, string image) =>
            views.OfType<Button>().First(b => b.ImageSource?.ToString().EndsWith(image) == true);

        /// <summary>
        /// Looks only in the title view of the top page, where the add and PDF buttons sit.
        /// </summary>
        void TitleButton(string image) => host.Run(() => WithImage(Tree(NavigationPage.GetTitleView(host.Find<Page>().Last())), image).SendClicked());

        /// <summary>
        /// The row index comes from IndexOf over the rendered items, so the item must be in the
        /// list; otherwise the index is -1 and the lookup throws.
        /// </summary>
        View Cell(ListView list, object item) => host.Run(() =>
            ((ViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[Items<object>(list).IndexOf(item)]).View);

        /// <summary>
        /// Only visible buttons in the cell count, because Tree skips hidden elements.
        /// </summary>
        void CellButton(ListView list, object item, string image) => host.Run(() => WithImage(Tree(Cell(list, item)), image).SendClicked());

        /// <summary>
        /// Label texts in tree order; hidden labels are left out, which is how the plain speaker's
        /// rows lose the speaker count and the Admin fields.
        /// </summary>
        List<string> Labels(ListView list, object item) => host.Run(() => Tree(Cell(list, item)).OfType<Label>().Select(l => l.Text).ToList());

        /// <summary>A tap on the row.</summary>
        void Select(ListView list, object item) => host.Run(() => list.SelectedItem = item);

        /// <summary>Salva in the toolbar, with the answer for the alert it brings.</summary>
        void Save(params string[] answers)
        {
            // Replies are queued before activation, so the alert that Salva raises finds them
            // waiting.
            host.Answer(answers);
            // Single throws unless the top page has exactly one toolbar item titled Salva.
            host.Run(() => ((IMenuItemController)host.Find<Page>().Last().ToolbarItems.Single(t => t.Text == "Salva")).Activate());
        }

        /// <summary>
        /// PopAsync is not awaited; callers wait for the page they expect next.
        /// </summary>
        void Back() => host.Run(() => host.Find<Page>().Last().Navigation.PopAsync());

        /// <summary>The speaker page's role switch under that label.</summary>
        void Role(string label, bool on)
        {
            // The label's position is the Switch index on the speaker page, so "Anziano" gives 2.
            // An unknown label gives -1, and ElementAt then throws.
            int i = Array.IndexOf(new[] { "Solo interno", "SM", "Anziano", "Assistente", "Admin" }, label);
            // Only IsToggled is set; whatever the page does in response to the change, such as an
            // alert, follows from that.
            host.Run(() => host.Find<Switch>().ElementAt(i).IsToggled = on);
        }

        void TapCode() => host.Run(() =>
        {
            // The tap recognizer sits on the Codice entry's parent layout, not on the entry, and
            // the first one is the one tapped.
            var layout = (View)host.Find<Entry>(e => e.Placeholder == "Codice").Single().Parent;
            ((TapGestureRecognizer)layout.GestureRecognizers[0]).SendTapped(layout);
        });

        /// <summary>
        /// A null title accepts any title; Top is read twice, and both reads go through host.Run.
        /// </summary>
        void WaitForPage<T>(string title = null) => host.WaitFor(() => Top() is T && (title == null || Top().Title == title));

        // ---- Jobs ----

        [Fact]
        public void AdminBrowsesTheCongregationsOpensAMapAndExportsTheSpeakerList()
        {
            // Nord with 11 speakers, which the speaker list splits in two blocks.
            TalkSession.SeedDemo(folder, demo => ((JArray)demo["Oratore"]).Add(Enumerable.Range(0, 9).Select(i =>
                new JObject { ["_partition"] = "DEMO", ["_id"] = "ORA1" + i, ["Nome"] = "N" + i, ["Cognome"] = "Verdi", ["Congregazione"] = "CON002" })));
            // Nord then holds 11 speakers: the 9 added here and the seeded ones.
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Congregazioni");
            var rows = Items<Congregazione>(list);
            Assert.Equal(new[] { "Centro", "Nord" }, rows.Select(c => c.Nome));
            // Centro's row shows name, address, speaker count, its Admin's name and surname, and
            // the meeting day and time, in this order.
            Assert.Equal(new[] { "Centro", "Via Roma 1, Milano", "1 oratore", "Admin", "Mario", "Rossi", "Domenica", "10:00" }, Labels(list, rows[0]));

            CellButton(list, rows[0], "icon_maps");
            // The map button's result is seen only in the host's output, so the test waits for the
            // line that contains the coordinates.
            host.WaitFor(() => host.Output.Contains("open: http://maps.google.com/?daddr=45.4642,9.19"));

            TitleButton("icon_pdf");
            string pdf = Path.Combine(folder, "cache", Settings.TALK_LIST_PDF_NAME);
            // The PDF is written to the cache folder inside the test folder, some time after the
            // click.
            host.WaitFor(() => File.Exists(pdf));
            // A PDF file starts with "%PDF", which proves the content and not just that the file
            // exists.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        }

        [Fact]
        public void AdminAddsACongregationThenEditsItsDataAndCoordinates()
        {
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Congregazioni");
            // Two congregations are seeded, so the new one must make three.
            Assert.Equal(2, Items<Congregazione>(list).Count);
            TitleButton("icon_aggiungi");
            WaitForPage<NuovaCongregazioneView>();
            host.Type("Nome Congregazione", "Sud");
            host.Type("Latitudine (es. 39.27827)", "45,1");
            host.Type("Longitudine (es. 15.182920)", "9.5");
            // The reply "OK" goes to the alert that the save raises.
            Save("OK");
            host.WaitFor(() => Top() is CongregazioneView && Items<Congregazione>(list).Any(c => c.Nome == "Sud"));
            var sud = Items<Congregazione>(list).Single(c => c.Nome == "Sud");
            Assert.Equal("45.1,9.5", sud.Coordinate);

            var row = Cell(list, sud);
            CellButton(list, sud, "icon_detail");
            WaitForPage<OratoreView>("Sud");
            host.Type("Nome Congregazione", "Sud Est");
            host.Type("Indirizzo", "Via Po 3");
            host.Type("Giorno", "Lunedì");
            host.Type("Ora", "19:30");
            Save("OK");
            WaitForPage<OratoreView>("Sud Est");

            host.Click("GPS >");
            WaitForPage<NuovaCongregazioneView>();
            host.Type("Latitudine (es. 39.27827)", "44.2");
            Save("OK");
            WaitForPage<OratoreView>();
            Assert.Equal(new[] { "Sud Est", "Via Po 3", "Lunedì", "19:30", "44.2,9.5" }, new[] { sud.Nome, sud.Indirizzo, sud.Giorno, sud.Ora, sud.Coordinate });
            Back();
            host.WaitFor(() => Top() is CongregazioneView && host.Run(() => Tree(row).OfType<Label>().First().Text) == "Sud Est");
        }

        [Fact]
        public void AdminAddsASpeakerToACongregationThenDeletesTheCongregation()
        {
            SeedTalks();
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Congregazioni");
            // Index 1 is Nord, since rows are listed Centro then Nord.
            Select(list, Items<Congregazione>(list)[1]);
            WaitForPage<OratoreView>("Nord");
            var speakers = List();
            Assert.Equal(new[] { "Luca Bianchi", "Giorgio Neri" }, Names(speakers));

            host.Click("Aggiungi Oratore");
            WaitForPage<NuovoOratoreView>();
            host.Type("Nome", "Gino");
            host.Type("Cognome", "Neri");
            host.Type("Mail", "gino.neri@mail.example");
            host.Run(() => host.Find<Switch>().ElementAt(1).IsToggled = true);
            host.Run(() => host.Find<Switch>().ElementAt(3).IsToggled = true);
            Save("OK");
            host.WaitFor(() => Top() is OratoreView && Names(speakers).Count == 3);
            var gino = Items<Oratore>(speakers).Single(o => o.Nome == "Gino");
            // A new speaker receives a numeric Codice of at least 123456789.
            Assert.True(gino.IsSM && !gino.IsAnziano && gino.IsAssistente && gino.Codice >= 123456789);

            // Both confirmations of the delete are answered "Elimina" in advance.
            host.Answer("Elimina", "Elimina");
            host.Click("Elimina Congregazione");
            WaitForPage<CongregazioneView>();
            host.WaitFor(() => Items<Congregazione>(list).Count == 1);
            Assert.Equal("Centro", Items<Congregazione>(list)[0].Nome);
            var db = App.realmDataStore.vRealmDb;
            // Deleting Nord removes its speakers, so only Centro's speaker is left.
            Assert.Equal(new[] { "Mario Rossi" }, host.Run(() => db.All<Oratore>().Select(o => o.Nominativo).ToList()));
            Assert.Equal(2, host.Run(() => db.All<OratoreDiscorso>().Count()));
            // Both seeded talks are given by a Nord speaker, so both are gone.
            Assert.Empty(Talks());
        }

        [Fact]
        public void AdminHidesASpeakerFindsHimAmongTheHiddenOnesRestoresAndDeletesHim()
        {
            SeedTalks();
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Oratori");
            // The model object is kept so that its flags can be watched while the pages change it.
            var luca = Items<Oratore>(list).Single(o => o.Nome == "Luca");
            Select(list, luca);
            WaitForPage<DiscorsoView>();
            host.Answer("Nascondi Oratore");
            host.Click("Nascondi Oratore");
            host.WaitFor(() => luca.IsEliminato);
            // Hiding warns that future talks will be deleted.
            Assert.Contains("Sono in programma discorsi futuri che verranno ELIMINATI.", host.Output);
            // Of P-30 and P30 (the offsets -30 and 30 days), only the past talk survives the
            // hiding.
            Assert.Equal(new[] { "P-30" }, Talks().Select(p => p.Id));
            Back();
            // A hidden speaker drops out of the Oratori list.
            host.WaitFor(() => Names(list).SequenceEqual(new[] { "Giorgio Neri", "Mario Rossi" }));

            list = Open("Congregazioni");
            Select(list, Items<Congregazione>(list)[1]);
            WaitForPage<OratoreView>("Nord");
            var speakers = List();
            Assert.Equal(new[] { "Giorgio Neri" }, Names(speakers));
            // The toggle swaps the list to the hidden speakers only, so the visible ones disappear
            // from it.
            host.Click("Mostra oratori nascosti");
            Assert.Equal(new[] { "Luca Bianchi" }, Names(speakers));
            Select(speakers, luca);
            WaitForPage<DiscorsoView>();
            host.Answer("Ripristina Oratore");
            host.Click("Ripristina Oratore");
            host.WaitFor(() => !luca.IsEliminato);
            // Restoring does not bring back the deleted future talk; only P-30 remains.
            Assert.Single(Talks());

            // Both replies are queued at once: one for hiding again and one for the delete that
            // follows.
            host.Answer("Nascondi Oratore", "Elimina Oratore");
            host.Click("Nascondi Oratore");
            host.WaitFor(() => luca.IsEliminato);
            host.Click("Elimina Oratore");
            WaitForPage<OratoreView>();
            host.WaitFor(() => Names(speakers).Count == 0);
            // After the delete, CercaOratore finds no speaker with the seeded id.
            Assert.Null(host.Run(() => App.realmDataStore.CercaOratore("ORA0002")));
            // The OratoreDiscorso count is unchanged by this delete.
            Assert.Equal(2, host.Run(() => App.realmDataStore.vRealmDb.All<OratoreDiscorso>().Count()));
        }

        [Fact]
        public void AdminSearchesTheSpeakersThenEditsOnesDataRolesAndCredentials()
        {
            // NordWithoutAdmin shapes the seeded data so that Nord has no Admin, which the role
            // steps below depend on.
            TalkSession.SeedDemo(folder, TalkSession.NordWithoutAdmin);
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Oratori");
            Assert.Equal(new[] { "Luca Bianchi", "Mario Rossi" }, Names(list));
            var bar = host.Run(() => host.Find<SearchBar>().Single());
            // Each search should leave one match, and the empty one should bring both back. "ross"
            // keeps the Mario row, "luca bianchi" keeps the Luca row, and "a i o" is expected to
            // match only the Mario row.
            foreach (var search in new[] { "ross", "luca bianchi", "a i o", "" })
            {
                host.Run(() => { bar.Text = search; bar.OnSearchButtonPressed(); });
                Assert.Equal(search == "" ? 2 : 1, Names(list).Count);
                // With both rows shown the Mario row is last, so the list is sorted by name.
                Assert.Equal(search.StartsWith("l") ? "Luca Bianchi" : "Mario Rossi", Names(list).Last());
            }

            var luca = Items<Oratore>(list).Single(o => o.Nome == "Luca");
            // The phone dialer's result appears on the console, which ConsoleOutput captures while
            // the button is clicked.
            Assert.Contains("[PhoneDialer] open 5550100200", TalkSession.ConsoleOutput(() => CellButton(list, luca, "icon_telefono")));
            CellButton(list, luca, "icon_mail");
            host.WaitFor(() => host.Output.Contains("open: mailto:luca.bianchi@mail.example"));

            Select(list, luca);
            WaitForPage<DiscorsoView>("Luca Bianchi");
            host.Type("Nome", "Luca Maria");
            host.Type("Telefono", "5550100299");
            host.Type("Mail", "luca@mail.example");
            // Nord, here without its Admin: turning the switch on and off again leaves it without one.
            Role("Admin", true);
            Role("Admin", false);
            Role("SM", true);
            Role("Assistente", true);
            // "Solo interno" sets IsInterno.
            Role("Solo interno", true);
            Save("Ok");
            // The title is rebuilt from the new name and the surname once the save completes.
            host.WaitFor(() => luca.Mail == "luca@mail.example" && Top().Title == "Luca Maria Bianchi");
            Assert.Equal("5550100299", luca.Telefono);
            Assert.True(luca.IsSM && !luca.IsAnziano && luca.IsAssistente && luca.IsInterno && !luca.IsCoordinatore);

            // Tapping the code opens a choice; the queued answer picks copying the credentials to
            // the clipboard.
            host.Answer("Copia Credenziali di Accesso");
            TapCode();
            host.WaitFor(() => Xamarin.Essentials.Clipboard.GetTextAsync().Result == "User: 135792468-DEMO\nPassword: oratore1");
            // The other choice writes the credentials reminder as a PDF in the cache folder.
            host.Answer("Genera Promemoria Credenziali di Accesso");
            TapCode();
            host.WaitFor(() => File.Exists(Path.Combine(folder, "cache", Settings.TALK_ACCOUNT_PDF_NAME)));
        }

        [Fact]
        public void AdminMovesASpeakerWithHisTalksThenMakesHimAdminOfItAndAppAdmin()
        {
            SeedTalks();
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Oratori");
            var luca = Items<Oratore>(list).Single(o => o.Nome == "Luca");
            var mario = Items<Oratore>(list).Single(o => o.Nome == "Mario");
            Select(list, luca);
            WaitForPage<DiscorsoView>();
            host.Click("Cambia Cong.");
            // host.Screen is checked separately from the page stack, so the congregation change
            // screen is shown apart from the pages.
            host.WaitFor(() => host.Run(() => host.Screen is CambioCongregazioneView));
            var picker = host.Run(() => host.Find<Picker>().Single());
            // The picker leaves out his current congregation, so only Centro is offered.
            Assert.Equal(new[] { "Centro" }, host.Run(() => picker.ItemsSource.Cast<Congregazione>().Select(c => c.Nome)));
            host.Run(() => picker.SelectedIndex = 0);
            host.Answer("Conferma Cambio Congregazione");
            host.Click("Salva");
            // The move is finished when both speakers share a congregation and the screen has
            // closed.
            host.WaitFor(() => luca.Congregazione == mario.Congregazione && !host.Run(() => host.Screen is CambioCongregazioneView));
            // The past talk stays as it was; the future one, in his new congregation, is now an internal one.
            Assert.Equal(new[] { "Nord", null }, Talks().Select(p => p.CongregazioneEsterna?.Nome));

            Role("Admin", true);
            // Dismissed without a choice, the change of Admin is not made.
            host.Dismissing(() => Save());
            Assert.False(host.Run(() => luca.IsCoordinatore));
            // "Cambia Admin" confirms replacing the current Admin; "Ok" answers the alert that
            // follows.
            Save("Cambia Admin", "Ok");
            host.WaitFor(() => luca.Congregazione.Coordinatore == luca);
            // The previous Admin loses the role and becomes an Assistente.
            Assert.True(luca.IsCoordinatore && !mario.IsCoordinatore && mario.IsAssistente);

            Back();
            WaitForPage<OratoreView>();
            Select(list, luca);
            WaitForPage<DiscorsoView>();
            host.Answer("Rendi Admin App");
            host.Click("Rendi App Admin");
            // Making him app Admin also returns to the congregation page.
            host.WaitFor(() => luca.IsAdmin && Top() is OratoreView);
        }

        [Fact]
        public void PlainSpeakerOpensOnlyHisCongregationAndManagesHisPreferencesAndOutlines()
        {
            Start(TalkSession.SpeakerCode, TalkSession.SpeakerPassword);
            // A plain speaker sees only these four tabs.
            Assert.Equal(new[] { "Congregazioni", "Schemi", "Programma", "Impostazioni" }, host.Tabs());
            var list = Open("Congregazioni");
            // No add or PDF buttons in the title view for a plain speaker.
            Assert.Empty(host.Run(() => Tree(NavigationPage.GetTitleView(Top())).OfType<Button>()));
            var rows = Items<Congregazione>(list);
            Assert.Equal(new[] { "File: icon_maps" }, host.Run(() => Tree(Cell(list, rows[0])).OfType<Button>().Select(b => b.ImageSource.ToString())));
            Assert.Equal(new[] { "Centro", "Via Roma 1, Milano", "Domenica", "10:00" }, Labels(list, rows[0]));
            Select(list, rows[0]);
            // Asserted at once and without waiting: selecting a row does not open the congregation
            // for this user, while the detail button below does.
            Assert.True(Top() is CongregazioneView);
            CellButton(list, rows[1], "icon_detail");
            WaitForPage<OratoreView>("Nord");
            // Every entry is disabled, so the congregation data is read-only here.
            Assert.All(host.Run(() => host.Find<Entry>().ToList()), e => Assert.False(e.IsEnabled));
            Assert.Equal(new[] { "Dati modificabili dal solo Admin" }, host.Run(() => host.Find<Label>(l => l.Text?.StartsWith("Dati") == true).Select(l => l.Text)));

            var speakers = List();
            var luca = Items<Oratore>(speakers).Single(o => o.Nome == "Luca");
            Select(speakers, luca);
            WaitForPage<DiscorsoView>("Luca Bianchi");
            // Only these two buttons show on the speaker page for this user.
            Assert.Equal(new[] { "Preferenze Oratore >", "Aggiungi Schema" }, host.Run(() => host.Find<Button>().Select(b => b.Text)));
            Assert.All(host.Run(() => host.Find<Switch>().ToList()), s => Assert.False(s.IsEnabled));

            host.Click("Preferenze Oratore >");
            WaitForPage<PreferenzeOratore>();
            host.Run(() =>
            {
                host.Find<Picker>().Single().SelectedIndex = 2;
                host.Find<Switch>().Single().IsToggled = true;
                // The first DatePicker sets the start of the unavailability and the last one its
                // end.
                host.Find<DatePicker>().First().Date = DateTime.Today.AddDays(5);
                host.Find<DatePicker>().Last().Date = DateTime.Today.AddDays(10);
            });
            var preferences = List();
            var centro = Items<PreferenzaCongregazione>(preferences).First();
            // Turning off the first congregation's switch records a CongregazioneEsclusa for
            // Centro.
            host.Run(() => Tree(Cell(preferences, centro)).OfType<Switch>().Single().IsToggled = false);
            Save("Ok");
            WaitForPage<DiscorsoView>();
            Assert.Equal(3, luca.MesiEsterni);
            Assert.Equal(DateTime.Today.AddDays(5), luca.DataMinIndisponibilita.Value.LocalDateTime.Date);
            Assert.Equal(DateTime.Today.AddDays(10), luca.DataMaxIndisponibilita.Value.LocalDateTime.Date);
            Assert.Equal(new[] { "Centro" }, host.Run(() =>
                App.realmDataStore.vRealmDb.All<CongregazioneEsclusa>().Where(e => e.Oratore == luca).Select(e => e.Congregazione.Nome).ToList()));

            var outlines = List();
            host.Click("Aggiungi Schema");
            WaitForPage<NuovoDiscorsoView>();
            // Two outline numbers separated by spaces add two outlines at once.
            host.Type("(Es. 35 48 112)", "3 4");
            Save();
            WaitForPage<DiscorsoView>();
            host.Click("Aggiungi Schema");
            WaitForPage<NuovoDiscorsoView>();
            // Picker index 0 adds outline 1, so the list becomes 1, 3, 4, kept in numeric order.
            host.Run(() => host.Find<Picker>().Single().SelectedIndex = 0);
            Save();
            WaitForPage<DiscorsoView>();
            host.WaitFor(() => Items<OratoreDiscorso>(outlines).Select(od => od.Numero).SequenceEqual(new[] { 1, 3, 4 }));

            host.Answer("Imposta Cantico");
            // Row 1 is outline 3; the queued answer picks the song choice.
            Select(outlines, Items<OratoreDiscorso>(outlines)[1]);
            host.WaitFor(() => host.Run(() => host.Screen is ImpostaCanticoView));
            host.Type("Cantico", "12");
            host.Click("Salva");
            host.WaitFor(() => Items<OratoreDiscorso>(outlines)[1].Cantico == 12 && !host.Run(() => host.Screen is ImpostaCanticoView));
            // Selecting a row with this answer queued deletes it; row 2 is outline 4.
            host.Answer("Elimina Schema N.4");
            Select(outlines, Items<OratoreDiscorso>(outlines)[2]);
            host.WaitFor(() => Items<OratoreDiscorso>(outlines).Select(od => od.Numero).SequenceEqual(new[] { 1, 3 }));
        }

        [Fact]
        public void OnATabletTheChosenCongregationOrSpeakerShowsBesideTheList()
        {
            // The variable is set only around Start and cleared in finally, so it cannot leak into
            // later tests.
            Environment.SetEnvironmentVariable("TALK_IDIOM", "Tablet");
            try { Start(TalkSession.AdminCode, TalkSession.AdminPassword); }
            finally { Environment.SetEnvironmentVariable("TALK_IDIOM", null); }
            var list = Open("Congregazioni");
            Select(list, Items<Congregazione>(list)[1]);
            WaitForPage<OratoreView>("Nord");
            Assert.Contains(host.Run(() => host.Find<Page>().ToList()), p => p is CongregazioneTabletView);
            // The same list is still among the shown lists, so the detail appears beside it rather
            // than replacing it.
            Assert.Contains(list, host.Run(() => host.Find<ListView>().ToList()));

            list = Open("Oratori");
            // Index 2 is the third speaker in name order.
            Select(list, Items<Oratore>(list)[2]);
            WaitForPage<DiscorsoView>("Mario Rossi");
            Assert.Contains(host.Run(() => host.Find<Page>().ToList()), p => p is OratoreTabletView);
            Assert.Contains(list, host.Run(() => host.Find<ListView>().ToList()));
        }

        [Fact]
        public void HarmlessMistakesAreRefused()
        {
            Start(TalkSession.AdminCode, TalkSession.AdminPassword);
            var list = Open("Congregazioni");
            var nord = Items<Congregazione>(list)[1];
            Select(list, nord);
            WaitForPage<OratoreView>("Nord");
            host.Click("GPS >");
            WaitForPage<NuovaCongregazioneView>();
            // "45 N" is not a number, so the save is refused.
            host.Type("Latitudine (es. 39.27827)", "45 N");
            Save("OK");
            host.WaitFor(() => host.Output.Contains("Coordinate non valide"));
            // The latitude keeps its seeded value.
            Assert.Equal(45.5845, nord.Latitudine.Value);

            list = Open("Oratori");
            var mario = Items<Oratore>(list).Single(o => o.Nome == "Mario");
            Select(list, mario);
            WaitForPage<DiscorsoView>("Mario Rossi");
            host.Type("Mail", "mario.rossi@");
            Save("Ok");
            host.WaitFor(() => host.Output.Contains("Mail non valida"));
            // Three "Ok" replies, one for each refusal below.
            host.Answer("Ok", "Ok", "Ok");
            host.Click("Nascondi Oratore");
            host.Click("Cambia Cong.");
            Role("Assistente", true);
            host.WaitFor(() => host.Output.Contains("L'Admin non può essere contemporaneamente Assistente."));
            Assert.Contains("Non è possibile nascondere un Admin.", host.Output);
            Assert.Contains("Non è possibile cambiare la congregazione di un Admin.", host.Output);
            // host.Pages never held the congregation change screen, so the refused change never
            // opened it.
            Assert.DoesNotContain(host.Pages, p => p is CambioCongregazioneView);
            Assert.False(host.Run(() => host.Find<Switch>().ElementAt(3).IsToggled));
            // The refused mail was never saved, and the refused hiding and role change left their
            // flags off.
            Assert.True(mario.Mail == "mario.rossi@mail.example" && !mario.IsEliminato && !mario.IsAssistente);
        }
    }
}
