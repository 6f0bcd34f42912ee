/*
 * Drives the Talk app end to end through a host harness. Each fact seeds a demo data partition
 * into its own temporary folder, starts and logs in, then works the Schemi and Programma tabs
 * through the visual tree. It asserts on the rows shown, the files written under the folder, and
 * the notifications the fixture's server recorded. The helpers share the host field, which Start
 * assigns, so Start must come before any other helper; when a test changes the data, Seed must run
 * before Start, because Start only writes the default data when none exists. Screen reads and
 * writes go through host.Run, and host.WaitFor polls until the app catches up.
 */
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
    // The Schemi and Programma tabs, notifications and reload, each job from Talk.App's
    // start on the host's stand-in, as the demo admin (Mario Rossi, Centro) or the plain speaker
    // (Luca Bianchi, Nord).
    [Collection("Forms")]
    public class ProgrammeJobTests : IClassFixture<TalkServerFixture>, IDisposable
    {
        /// <summary>
        /// Shared by every fact in the class: Seed reads its Server.Port to rewrite the outlines'
        /// PDF addresses, and the assertions read Server.Talk.Notifications().
        /// </summary>
        readonly TalkServerFixture server;
        /// <summary>
        /// A new GUID per instance; xUnit builds one instance per fact, so each test gets an empty
        /// folder for its realm data, cache files and calendars.json.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "talk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null until Start runs, which is why Dispose uses ?. for a test that fails before
        /// starting.
        /// </summary>
        Host host;

        public ProgrammeJobTests(TalkServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Runs after every fact, including failed ones.
        /// </summary>
        public void Dispose()
        {
            host?.Stop();
            // These variables are process-wide, so a value left behind would change how the next
            // test's app lays out or connects.
            Environment.SetEnvironmentVariable("TALK_IDIOM", null);
            Environment.SetEnvironmentVariable("TALK_NETWORK", null);
            // An IOException is swallowed so a file still held open cannot fail an otherwise
            // passing test; the folder name is unique, so a leftover folder cannot collide with
            // later tests.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void SearchOutlinesSeeTheirSpeakersAndViewThePdf()
        {
            Start();
            host.Tab("Schemi");
            var search = One<SearchBar>();
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            // The outline list fills after login, so the test waits for the four demo outlines
            // before searching.
            host.WaitFor(() => Items(list).Count == 4);
            // Searching by a word matches outline 1's text, and the next search of "3" matches by
            // number; both need OnSearchButtonPressed as well as the Text change.
            host.Run(() => { search.Text = "amicizia"; search.OnSearchButtonPressed(); });
            Assert.Equal(new[] { 1 }, host.Run(() => Items(list).Cast<Discorso>().Select(d => d.DiId).ToArray()));
            host.Run(() => { search.Text = "3"; search.OnSearchButtonPressed(); });
            Assert.Equal(new[] { 3 }, host.Run(() => Items(list).Cast<Discorso>().Select(d => d.DiId).ToArray()));
            // A number with no outline gives an empty list rather than an error.
            host.Run(() => { search.Text = "999"; search.OnSearchButtonPressed(); });
            Assert.Empty(host.Run(() => Items(list)));
            // Clearing the text alone brings all four rows back, without pressing search.
            host.Run(() => search.Text = "");
            Assert.Equal(4, host.Run(() => Items(list).Count));

            // An outline's speakers.
            host.Run(() => list.SelectedItem = Items(list)[0]);
            // Selecting a row pushes the outline's speaker page, which the wait detects as the
            // page on top.
            host.WaitFor(() => Screen<OratoreView>() != null);
            Assert.Equal(new[] { "Mario Rossi" }, Speakers());
            Back();

            // The outline's PDF, from its own address in the data, lands in the cache.
            host.Run(() => Cell<Button>(list, 0, b => (b.ImageSource as FileImageSource)?.File == "icon_pdf").SendClicked());
            // The wait needs both the file in the cache and an empty popup stack, so it also
            // proves the loading popup closed after the download.
            host.WaitFor(() => File.Exists(Path.Combine(folder, "cache", "1.pdf")) && !Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Any());
            // The file's first bytes carry the standard PDF signature, which shows the response
            // body was saved and not an error page.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "cache", "1.pdf")));
        }

        [Fact]
        public void AnOutlinePdfThatCannotBeFetchedClosesItsLoadingPopup()
        {
            // The edit runs after Seed's port rewrite, so this address for outline 0 stays as
            // written and the download cannot connect.
            Seed(data => data["Discorso"][0]["Pdf"] = "http://127.0.0.1:1/1.pdf");
            Start();
            host.Tab("Schemi");
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            host.WaitFor(() => Items(list).Count == 4);
            host.Run(() => Cell<Button>(list, 0, b => (b.ImageSource as FileImageSource)?.File == "icon_pdf").SendClicked());
            // The output log shows that the loading popup was opened, and the empty stack shows
            // that it closed again after the failure.
            host.WaitFor(() => host.Output.Contains("popup: Talk.Views.LoadingView") && !Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Any());
        }

        [Fact]
        public void OnATabletTheOutlinesSpeakersShowBesideTheList()
        {
            // With the idiom set to Tablet the app uses a FlyoutPage, and the speaker page opens
            // as its detail instead of being pushed over the list.
            Environment.SetEnvironmentVariable("TALK_IDIOM", "Tablet");
            Start();
            host.Tab("Schemi");
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            host.WaitFor(() => Items(list).Count == 4);
            // Row 2 is outline 3, whose only speaker in the demo data belongs to Nord.
            host.Run(() => list.SelectedItem = Items(list)[2]);
            host.WaitFor(() => host.Find<FlyoutPage>().Single().Detail is NavigationPage detail && detail.CurrentPage is OratoreView);
            Assert.Equal(new[] { "Luca Bianchi" }, Speakers());
        }

        [Fact]
        public void BrowseTheSchedule()
        {
            // A week ahead keeps the date in the future, so the calendar shows it as bookable.
            var day = DateTime.Today.AddDays(7);
            // Moves one month on, then shifts by the weekday difference so the date falls on the
            // same weekday. Example: if day is a Wednesday (3) and one month on is a Saturday (6),
            // 3 − 6 = −3 gives the Wednesday three days earlier.
            var next = day.AddMonths(1).AddDays(day.DayOfWeek - day.AddMonths(1).DayOfWeek);
            // P1 is an internal talk on day, P2 on the same day is a provisional external talk
            // with the two congregations swapped, and P3 falls on next.
            Seed(data => data["Programma"] = new JArray(
                Prog("P1", day, "CON001", "CON002", "ORA0002", 3),
                Prog("P2", day, "CON002", "CON001", "ORA0001", 1, true),
                Prog("P3", next, "CON001", "CON002", "ORA0002", 3)));
            Start();
            host.Tab("Programma");
            // Clicking the day filters the list to it, and only P1 shows in the default internal
            // segment.
            Day(day);
            host.WaitFor(() => Shown().Count == 1);
            Assert.Equal("P1", ((Programma)Shown()[0]).Id);
            // A day with a confirmed internal talk gets teal text on its calendar button.
            Assert.Equal(Color.Teal, DayButton(day).TextColor);
            // The month arrow keeps the weekday, about a month on.
            host.Run(() => Tree(One<XamForms.Controls.Calendar>()).OfType<Button>().First(b => b.Text == ">").SendClicked());
            Assert.Equal(next, host.Run(() => One<XamForms.Controls.Calendar>().SelectedDate));
            Assert.Equal("P3", ((Programma)Shown()[0]).Id);

            Day(day);
            // Segment 1 shows the external talks, where the provisional P2 sits.
            Segment(1);
            Assert.Equal("P2", ((Programma)Shown()[0]).Id);
            // A day with an unconfirmed talk takes the to-be-confirmed background colour from
            // Settings.
            Assert.Equal(Talk.Utils.Settings.COLORE_DA_CONFERMARE, DayButton(day).BackgroundColor);
            Assert.True(host.Run(() => host.Find<Label>(l => l.Text == "da confermare").Any()));
            // The day after has no talk, so the list is empty and the no-talk label shows.
            Day(day.AddDays(1));
            Assert.Empty(Shown());
            Assert.True(host.Run(() => host.Find<Label>(l => l.Text == "Nessun Discorso programmato per questa data").Any()));
        }

        [Fact]
        public void ScheduleAVisitingSpeakerAsARequestThenConfirmed()
        {
            var first = DateTime.Today.AddDays(3);
            var second = first.AddDays(7);
            Start();
            host.Tab("Programma");

            // Booking a speaker from another congregation on the internal segment makes a request
            // and not a confirmed talk.
            Day(first);
            TitleButton("icon_aggiungi");
            host.WaitFor(() => Screen<AppuntamentoView>() != null);
            Tap("Seleziona una Congregazione");
            Pick<Congregazione>(c => c.Nome == "Nord");
            Tap("Seleziona un Oratore");
            Pick<Talk.Models.Helper.OratoreData>(o => o.Oratore.Nome == "Luca");
            Tap("Seleziona uno Schema");
            Pick<Talk.Models.Helper.DiscorsoColore>(d => d.Discorso.DiId == 3);
            // Answer is set before Prenota, whose question it replies to; this reply picks sending
            // the request to the other congregation's admin.
            host.Answer("Invia Richiesta all'Admin Giorgio Neri");
            Toolbar("Prenota");
            host.WaitFor(() => Screen<ProgrammaView>() != null && Shown().Count == 1);
            var booked = (Programma)Shown()[0];
            // The saved talk stays provisional until that admin confirms it.
            Assert.True(booked.IsProvvisorio);
            Assert.Equal("Nord", booked.CongregazioneEsterna.Nome);
            // The request sends a single notification, and the test waits for it because the send
            // runs after the screen returns.
            host.WaitFor(() => server.Server.Talk.Notifications().Count == 1);
            Assert.Equal("975318642-DEMO", server.Server.Talk.Notifications()[0]["tag"]);
            Assert.StartsWith("Prenotazione Oratore Luca Bianchi", server.Server.Talk.Notifications()[0]["titolo"]);

            // A week later, confirmed at once: Luca then goes out twice in a month, which the
            // speaker list warns of (shown with "only available speakers" off).
            Day(second);
            TitleButton("icon_aggiungi");
            host.WaitFor(() => Screen<AppuntamentoView>() != null);
            Tap("Seleziona un Oratore");
            host.WaitFor(() => Screen<SelezionaOratore>() != null);
            // With the availability switch on, the Nord speaker already booked this month is left
            // out of the list.
            Assert.DoesNotContain(host.Run(() => Items(One<ListView>()).Cast<Talk.Models.Helper.OratoreData>()), o => o.Oratore.Nome == "Luca");
            // Turning the switch off raises a question, answered by the "Sì" set on the next line.
            host.Run(() => One<Switch>(w => w.StyleId == "SwitchDisp").IsToggled = false);
            host.Answer("Sì");
            // The row is matched on its reason too, so the pick also checks the same-month warning
            // text.
            Pick<Talk.Models.Helper.OratoreData>(o => o.Oratore.Nome == "Luca" && o.Motivazione == "Ha già un discorso in uscita nello stesso mese");
            // Outline 3, already booked here within the year, is hidden until the filter is off.
            Tap("Seleziona uno Schema");
            host.WaitFor(() => Screen<SelezionaDiscorso>() != null);
            // The schema filter is on by default and hides outline 3 because it was booked here in
            // the past year; the unnamed Switch is the only one on this page.
            Assert.DoesNotContain(host.Run(() => Items(One<ListView>()).Cast<Talk.Models.Helper.DiscorsoColore>()), d => d.Discorso.DiId == 3);
            host.Run(() => One<Switch>().IsToggled = false);
            Pick<Talk.Models.Helper.DiscorsoColore>(d => d.Discorso.DiId == 3);
            // This answer confirms the talk at once instead of sending a request.
            host.Answer("Conferma Discorso");
            Toolbar("Prenota");
            host.WaitFor(() => Screen<ProgrammaView>() != null && Shown().Count == 1);
            Assert.False(((Programma)Shown()[0]).IsProvvisorio);
            // Three in total: the one from the first booking plus two for this confirmation.
            host.WaitFor(() => server.Server.Talk.Notifications().Count == 3);
            // Skip(1) drops the earlier request, leaving the two confirmation tags in their
            // sending order.
            Assert.Equal(new[] { "975318642-DEMO", "135792468-DEMO" }, server.Server.Talk.Notifications().Skip(1).Select(n => n["tag"]));
            Assert.All(server.Server.Talk.Notifications().Skip(1), n => Assert.StartsWith("Discorso Confermato Luca Bianchi", n["titolo"]));
        }

        [Fact]
        public void ScheduleAnOwnSpeakerAtAnotherCongregation()
        {
            var day = DateTime.Today.AddDays(5);
            Start();
            host.Tab("Programma");
            // Segment 1 is the external side, where the admin's own speakers are sent elsewhere.
            Segment(1);
            Day(day);
            TitleButton("icon_aggiungi");
            host.WaitFor(() => Screen<AppuntamentoView>() != null);
            Tap("Seleziona una Congregazione");
            host.WaitFor(() => Screen<SelezionaCongregazione>() != null);
            // Only Nord is offered, because the admin's own congregation cannot be a destination
            // for its own speakers.
            Assert.Equal(new[] { "Nord" }, host.Run(() => Items(One<ListView>()).Cast<Congregazione>().Select(c => c.Nome)));
            Pick<Congregazione>(c => c.Nome == "Nord");
            Tap("Seleziona un Oratore");
            Pick<Talk.Models.Helper.OratoreData>(o => o.Oratore.Nome == "Mario");
            Tap("Seleziona uno Schema");
            Pick<Talk.Models.Helper.DiscorsoColore>(d => d.Discorso.DiId == 2);
            Toolbar("Salva");
            host.WaitFor(() => Screen<ProgrammaView>() != null && Shown().Count == 1);
            var talk = (Programma)Shown()[0];
            // For an outgoing talk, Congregazione is the host, Nord, and CongregazioneEsterna is
            // the speaker's own congregation.
            Assert.Equal(new[] { "Nord", "Centro", "Mario Rossi" }, new[] { talk.Congregazione.Nome, talk.CongregazioneEsterna.Nome, talk.Oratore.Nominativo });
            Assert.False(talk.IsProvvisorio);
            host.WaitFor(() => server.Server.Talk.Notifications().Count == 2);
            // The host's Admin sees it in Interni, the speaker in Esterni.
            Assert.Equal(new[] { "975318642-DEMO|0", "246813579-DEMO|1" }, server.Server.Talk.Notifications().Select(n => n["tag"] + "|" + n["tab"]));
        }

        [Fact]
        public void RecordTalksOfSpeakersAndCongregationsOutsideTheCircuit()
        {
            var day = DateTime.Today.AddDays(5);
            Start();
            host.Tab("Programma");
            Day(day);
            TitleButton("icon_aggiungi");
            host.WaitFor(() => Screen<AppuntamentoView>() != null);
            // This button opens the form for a speaker who is not in the lists, with names typed
            // as free text.
            host.Click("Discorso Interno Oratore non in Elenco");
            host.WaitFor(() => Screen<AppuntamentoExtraView>() != null);
            host.Type("Digita il nome dell'Oratore", "Paolo Esposito");
            host.Type("Digita il nome della Congregazione", "Lontana");
            // The outline picker is set by item, picking outline 2 out of its ItemsSource.
            host.Run(() => One<Picker>().SelectedItem = Items(One<Picker>().ItemsSource).Cast<Discorso>().First(d => d.DiId == 2));
            // The song field takes text, and the saved talk holds it as the integer 12.
            host.Type("Inserisci il numero del cantico se disponibile", "12");
            Toolbar("Salva");
            host.WaitFor(() => Screen<ProgrammaView>() != null && Shown().Count == 1);
            var talk = (Programma)Shown()[0];
            // An extra talk keeps the typed names in the Extra fields, not as linked records.
            Assert.Equal(new object[] { true, "Paolo Esposito", "Lontana", 2, 12 }, new object[] { talk.IsExtra, talk.OratoreExtra, talk.CongregazioneExtra, talk.Discorso.DiId, talk.Cantico });

            Segment(1);
            TitleButton("icon_aggiungi");
            host.WaitFor(() => Screen<AppuntamentoView>() != null);
            // The external variant takes a typed congregation but a real speaker from the admin's
            // own list.
            host.Click("Discorso Esterno Fuori Circoscrizione");
            host.WaitFor(() => Screen<AppuntamentoExtraEsternoView>() != null);
            host.Type("Digita il nome della Congregazione", "Oltremare");
            // The speaker picker's first item; only one of the admin's speakers is asserted
            // afterwards.
            host.Run(() => One<Picker>(p => p.Title == "Seleziona un Oratore").SelectedItem = Items(One<Picker>(p => p.Title == "Seleziona un Oratore").ItemsSource)[0]);
            // SelectedIndex 1 and not 0; which outline that is does not matter to the later
            // assertion.
            host.Run(() => One<Picker>(p => p.Title == "Seleziona un Discorso").SelectedIndex = 1);
            Toolbar("Salva");
            host.WaitFor(() => Screen<ProgrammaView>() != null && Shown().Count == 1);
            talk = (Programma)Shown()[0];
            Assert.Equal(new object[] { true, "Oltremare", "Mario Rossi" }, new object[] { talk.IsExtra, talk.CongregazioneExtra, talk.Oratore.Nominativo });
        }

        [Fact]
        public void EditAnOutsideTalkWhoseSpeakerWasDeleted()
        {
            // A past date, and the record has no Oratore field, as if its speaker had been
            // deleted.
            var day = DateTime.Today.AddDays(-7);
            Seed(data => data["Programma"] = new JArray(new JObject { ["_partition"] = "DEMO", ["_id"] = "P1", ["Data"] = new DateTimeOffset(day).ToString("o"),
                ["CongregazioneEsterna"] = "CON001", ["CongregazioneExtra"] = "Oltremare", ["Discorso"] = 1, ["IsExtra"] = true }));
            Start();
            host.Tab("Programma");
            Segment(1);
            Day(day);
            // Answer is set before the row is tapped, so the action sheet is replied to with the
            // edit choice.
            host.Answer("Modifica Discorso");
            Select(Shown()[0]);
            host.WaitFor(() => Screen<AppuntamentoExtraEsternoView>() != null);
            // The edit page opens without a speaker and still shows the typed congregation in its
            // only Entry.
            Assert.Equal("Oltremare", host.Run(() => One<Entry>().Text));
        }

        [Fact]
        public void MarkAnOverseersVisitAndSetItsThemeAndSong()
        {
            var day = DateTime.Today.AddDays(4);
            Start();
            host.Tab("Programma");
            Day(day);
            // The list whose ItemsSource is a List<string> holds the day's actions and not talks;
            // the button in its row 1 marks the visit.
            host.Run(() => Cell<Button>(host.Find<ListView>(l => l.ItemsSource is List<string>).Single(), 1).SendClicked());
            host.WaitFor(() => Shown().Count == 1);
            var visit = (Programma)Shown()[0];
            // The visit is recorded against the admin's own congregation.
            Assert.True(visit.IsVisita && visit.Congregazione.Nome == "Centro");
            // A visit day gets maroon text, unlike the teal of an ordinary talk.
            Assert.Equal(Color.Maroon, DayButton(day).TextColor);

            host.Answer("Imposta Tema e Cantico");
            Select(visit);
            host.WaitFor(() => host.Find<TemaVisitaView>().Any());
            host.Run(() => One<Editor>().Text = "Il coraggio della fede");
            host.Type("Numero del cantico", "12");
            host.Click("Salva");
            host.WaitFor(() => !host.Find<TemaVisitaView>().Any());
            // TemaVisitaOut joins the theme and the song number in the form "theme (Cantico n)".
            Assert.Equal("Il coraggio della fede (Cantico 12)", visit.TemaVisitaOut);
            // Clicking the day again reloads the list, so the next line checks that the row's
            // label was refreshed and not just the object.
            Day(day);
            Assert.True(host.Run(() => host.Find<ListView>(l => l.IsVisible && Items(l).Contains(visit)).Any(l => Cell<Label>(l, 0, b => b.Text == "Il coraggio della fede (Cantico 12)") != null)));
        }

        [Fact]
        public void EditATalkThenDeleteIt()
        {
            var day = DateTime.Today.AddDays(6);
            Seed(data => data["Programma"] = new JArray(Prog("P1", day, "CON001", "CON002", "ORA0002", 3)));
            Start();
            host.Tab("Programma");
            Day(day);
            host.Answer("Modifica Discorso");
            Select(Shown()[0]);
            host.WaitFor(() => Screen<AppuntamentoView>() != null);
            // The frame for the current outline shows its number with a space on each side.
            Tap(" 3 ");
            // Outline 999 exists in the demo data and is picked to replace outline 3.
            Pick<Talk.Models.Helper.DiscorsoColore>(d => d.Discorso.DiId == 999);
            Toolbar("Salva");
            // The wait also checks the outline, because the list may first come back with the old
            // row.
            host.WaitFor(() => Screen<ProgrammaView>() != null && Shown().Count == 1 && ((Programma)Shown()[0]).Discorso.DiId == 999);
            var talk = (Programma)Shown()[0];
            Assert.Equal("Luca Bianchi", talk.Oratore.Nominativo);
            // A plain edit of the outline sends no notifications.
            Assert.Empty(server.Server.Talk.Notifications());

            host.Answer("Elimina");
            Select(talk);
            // Deleting notifies two tags, the same pair the confirmation test sends.
            host.WaitFor(() => server.Server.Talk.Notifications().Count == 2);
            Assert.Equal(new[] { "975318642-DEMO", "135792468-DEMO" }, server.Server.Talk.Notifications().Select(n => n["tag"]));
            Assert.All(server.Server.Talk.Notifications(), n => Assert.Equal("Cancellazione Discorso Luca Bianchi", n["titolo"]));
            host.WaitFor(() => Shown().Count == 0);
            // The record is gone from the local Realm too, not only from the list.
            Assert.Empty(host.Run(() => App.realmDataStore.vRealmDb.All<Programma>().ToList()));
        }

        [Fact]
        public void ReviewABookingRequestAndConfirmIt()
        {
            var day = DateTime.Today.AddDays(10);
            // A provisional request from Nord for the admin's own speaker.
            Seed(data => data["Programma"] = new JArray(Prog("P1", day, "CON002", "CON001", "ORA0001", 1, true)));
            Start();
            host.Tab("Programma");
            // Segment 3 lists the booking requests that wait for this admin.
            Segment(3);
            var request = Shown().Cast<Programma>().Single();
            Assert.Equal("Nord", request.Congregazione.Nome);
            host.Answer("Conferma Discorso");
            Select(request);
            host.WaitFor(() => server.Server.Talk.Notifications().Count == 2);
            // Confirming edits the same object in place, so the reference taken earlier shows the
            // new state and a confirmation date.
            Assert.False(request.IsProvvisorio);
            Assert.NotNull(request.DataConferma);
            Assert.Equal(new[] { "975318642-DEMO|0", "246813579-DEMO|1" }, server.Server.Talk.Notifications().Select(n => n["tag"] + "|" + n["tab"]));
            Assert.All(server.Server.Talk.Notifications(), n => Assert.Equal("Discorso Confermato Mario Rossi", n["titolo"]));
            // A confirmed talk leaves the requests segment.
            host.WaitFor(() => Shown().Count == 0);
        }

        [Fact]
        public void MoveATalkToAnotherDate()
        {
            var day = DateTime.Today.AddDays(6);
            Seed(data => data["Programma"] = new JArray(Prog("P1", day, "CON001", "CON002", "ORA0002", 3)));
            Start();
            host.Tab("Programma");
            Day(day);
            var talk = (Programma)Shown()[0];
            host.Answer("Sposta/Scambia Discorso");
            Select(talk);
            host.WaitFor(() => host.Find<CambioDataView>().Any());
            // The new date is one week later; the answer below replies to the question shown on
            // save.
            host.Run(() => One<DatePicker>().Date = day.AddDays(7));
            host.Answer("Conferma Discorso");
            host.Click("Salva");
            host.WaitFor(() => !host.Find<CambioDataView>().Any());
            // Moving edits the same record, so the object taken before the move now holds the new
            // date.
            Assert.Equal(day.AddDays(7), talk.Data.Date);
            // The calendar follows the talk to its new date.
            Assert.Equal(day.AddDays(7), host.Run(() => One<XamForms.Controls.Calendar>().SelectedDate));
            // Assert.Same shows the list still holds the same object, not a copy reloaded after
            // the move.
            Assert.Same(talk, Shown()[0]);
            host.WaitFor(() => server.Server.Talk.Notifications().Count == 2);
            Assert.Equal(new[] { "975318642-DEMO", "135792468-DEMO" }, server.Server.Talk.Notifications().Select(n => n["tag"]));
            Assert.All(server.Server.Talk.Notifications(), n => Assert.Equal("Cambio Data Luca Bianchi", n["titolo"]));
        }

        [Fact]
        public void ASpeakersOwnProgrammeAndHisTalkInTheDeviceCalendar()
        {
            var day = DateTime.Today.AddDays(10);
            // P2 is sixty days in the past, so it only appears when the future-only filter is off.
            Seed(data => data["Programma"] = new JArray(Prog("P1", day, "CON001", "CON002", "ORA0002", 3), Prog("P2", day.AddDays(-60), "CON001", "CON002", "ORA0002", 3)));
            // Start(false) logs in as the plain speaker, who sees only his own programme.
            Start(false);
            host.Tab("Programma");
            Segment(2);
            // The speaker picker is disabled for a plain speaker, so he cannot look at other
            // speakers' talks.
            Assert.False(host.Run(() => One<Picker>(p => p.Title == "Seleziona un Oratore").IsEnabled));
            host.WaitFor(() => Shown().Count == 1);
            Assert.Equal("P1", ((Programma)Shown()[0]).Id);
            // This Switch is the only one on the page and hides past talks; turned off, the older
            // P2 shows after P1.
            host.Run(() => One<Switch>().IsToggled = false);
            Assert.Equal(new[] { "P1", "P2" }, Shown().Cast<Programma>().Select(p => p.Id));

            // The future confirmed talk into the device calendar.
            host.Answer("Aggiungi Evento al tuo Calendario");
            Select(Shown()[0]);
            // IsCalendar is set once the event is written, so the wait runs until the calendar
            // file is ready.
            host.WaitFor(() => ((Programma)Shown()[0]).IsCalendar);
            var calendar = File.ReadAllText(Path.Combine(folder, "calendars.json"));
            Assert.Contains("Discorso Schema N.3", calendar);
            // The event starts ten hours after midnight of the day, checked to the minute in ISO
            // form.
            Assert.Contains(day.AddHours(10).ToString("yyyy-MM-ddTHH:mm"), calendar);
        }

        [Fact]
        public void ExportTheScheduleAsPdfAndExcel()
        {
            var day = DateTime.Today.AddDays(6);
            // One internal and one external talk on the same day, so each Excel export has a row.
            Seed(data => data["Programma"] = new JArray(Prog("P1", day, "CON001", "CON002", "ORA0002", 3), Prog("P2", day, "CON002", "CON001", "ORA0001", 1)));
            Start();
            host.Tab("Programma");
            Day(day);
            // Each export ends with a dialog, so Ok is set before every button press.
            host.Answer("Ok");
            TitleButton("icon_pdf");
            host.WaitFor(() => File.Exists(Path.Combine(folder, "cache", "ProgrammaDiscorsi.pdf")));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "cache", "ProgrammaDiscorsi.pdf")));

            host.Answer("Ok");
            TitleButton("icon_excel");
            // Which file the button writes depends on the segment shown: Interni here, Esterni
            // after Segment(1).
            Assert.Contains("Luca Bianchi", Excel("ProgrammaDiscorsiInterni.xlsx"));
            Segment(1);
            host.Answer("Ok");
            TitleButton("icon_excel");
            Assert.Contains("Mario Rossi", Excel("ProgrammaDiscorsiEsterni.xlsx"));
        }

        [Fact]
        public void TheChairmansReminder()
        {
            var day = DateTime.Today.AddDays(6);
            Seed(data => data["Programma"] = new JArray(Prog("P1", day, "CON001", "CON002", "ORA0002", 3)));
            Start();
            host.Tab("Programma");
            Day(day);
            host.Answer("Promemoria Presidente");
            Select(Shown()[0]);
            host.WaitFor(() => File.Exists(Path.Combine(folder, "cache", "PromemoriaDiscorsi.pdf")) && !host.Find<LoadingView>().Any());
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "cache", "PromemoriaDiscorsi.pdf")));
        }

        [Fact]
        public void ANotificationOpensTheProgrammeOnItsDateAndSegment()
        {
            var day = DateTime.Today.AddDays(20);
            Seed(data => data["Programma"] = new JArray(Prog("P2", day, "CON002", "CON001", "ORA0001", 1)));
            Start();
            // After login the app opens on Impostazioni, so a change of tab proves the
            // notification moved it.
            Assert.Equal("Impostazioni", host.Run(() => ((TabbedPage)host.App.MainPage).CurrentPage.Title));
            Notify(day);
            // The wait also needs the reload screen gone, because opening a notification reloads
            // the data first.
            host.WaitFor(() => !host.Find<DownloadView>().Any() && ((TabbedPage)host.App.MainPage).CurrentPage.Title == "Programma"
                && One<XamForms.Controls.Calendar>().SelectedDate == day);
            // Notify sends TAB "1", so the programme opens on the external segment.
            Assert.Equal(1, host.Run(() => host.Find<SegmentedControl.FormsPlugin.Abstractions.SegmentedControl>(c => c.IsVisible).Single().SelectedSegment));
            Assert.Equal("P2", Shown().Cast<Programma>().Single().Id);
        }

        [Fact]
        public void ReloadAndTheNoConnectionFeedback()
        {
            var day = DateTime.Today.AddDays(20);
            Seed(data => data["Programma"] = new JArray(Prog("P2", day, "CON002", "CON001", "ORA0001", 1)));
            Start();
            // Pull to refresh in Schemi reloads the list from the data.
            host.Tab("Schemi");
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            // Nulling the source first shows that the refresh command itself filled the list
            // again.
            host.Run(() => list.ItemsSource = null);
            host.Run(() => list.RefreshCommand.Execute(null));
            Assert.Equal(4, host.Run(() => Items(list).Count));

            // A reload with no line: the feedback, and the outline list emptied.
            Environment.SetEnvironmentVariable("TALK_NETWORK", "none");
            host.Answer("Ok");
            Notify(day);
            host.WaitFor(() => host.Output.Contains("alert: Connessione non riuscita") && !host.Find<DownloadView>().Any());
            // A failed reload leaves the outline list empty, not still showing the old rows.
            Assert.Empty(host.Run(() => Items(list)));

            // With the line back, the next reload brings the data back.
            Environment.SetEnvironmentVariable("TALK_NETWORK", null);
            Notify(day);
            // The list refills only once the variable is cleared and a new notification starts
            // another reload.
            host.WaitFor(() => Items(list).Count == 4 && !host.Find<DownloadView>().Any());
        }

        [Fact]
        public void AReloadKeepsAPlainSpeakersTabs()
        {
            // A reload after a notification must not add the admin's tabs for a plain speaker.
            Start(false);
            host.Tab("Schemi");
            var list = One<ListView>(l => l.StyleId == "ListaDiscorsiLong");
            host.Run(() => list.ItemsSource = null);
            Notify(DateTime.Today);
            host.WaitFor(() => Items(list).Count == 4 && !host.Find<DownloadView>().Any());
            // Four tabs, in this order; the admin gets five, as Start waits for.
            Assert.Equal(new[] { "Congregazioni", "Schemi", "Programma", "Impostazioni" }, host.Tabs());
        }

        [Fact]
        public void Mistakes_ASpeakerBeforeTheOutsideCongregationAndACongregationWithoutAdmin()
        {
            var day = DateTime.Today.AddDays(5);
            // NordWithoutAdmin changes the seeded data so that Nord has no admin.
            Seed(TalkSession.NordWithoutAdmin);
            Start();
            host.Tab("Programma");
            Segment(1);
            Day(day);
            TitleButton("icon_aggiungi");
            host.Answer("Ok");
            // On the external segment a speaker cannot be chosen before the destination
            // congregation.
            Tap("Seleziona un Oratore");
            host.WaitFor(() => host.Output.Contains("Selezionare prima una Congregazione Esterna"));
            Assert.NotNull(Screen<AppuntamentoView>());
            // The error leaves the form open, so Back returns to the programme before the next
            // booking.
            Back();

            // Nord, here without its Admin, cannot be asked for a speaker: nothing is written.
            Segment(0);
            TitleButton("icon_aggiungi");
            Tap("Seleziona una Congregazione");
            Pick<Congregazione>(c => c.Nome == "Nord");
            Tap("Seleziona un Oratore");
            Pick<Talk.Models.Helper.OratoreData>(o => o.Oratore.Nome == "Luca");
            Tap("Seleziona uno Schema");
            Pick<Talk.Models.Helper.DiscorsoColore>(d => d.Discorso.DiId == 3);
            host.Answer("Ok");
            Toolbar("Prenota");
            // Prenota stops with this message, and the form stays open with nothing saved.
            host.WaitFor(() => host.Output.Contains("Occorre impostare un Admin per la congregazione Nord"));
            Assert.NotNull(Screen<AppuntamentoView>());
            Assert.Empty(host.Run(() => App.realmDataStore.vRealmDb.All<Programma>().ToList()));
        }

        [Fact]
        public void SpeakerChoice_UnavailableSpeakersAndTheRotationWarning()
        {
            var day = DateTime.Today.AddDays(5);
            Seed(data =>
            {
                // Luca is away around the day; Mario already spoke at Nord, and Sud is still to visit.
                data["Oratore"][1]["DataMinIndisponibilita"] = new DateTimeOffset(day.AddDays(-2)).ToString("o");
                data["Oratore"][1]["DataMaxIndisponibilita"] = new DateTimeOffset(day.AddDays(2)).ToString("o");
                // Rotation on the first circuit makes speakers visit every congregation before
                // going back to one.
                data["Circoscrizione"][0]["Rotazione"] = true;
                ((JArray)data["Congregazione"]).Add(new JObject { ["_partition"] = "DEMO", ["_id"] = "CON003", ["Nome"] = "Sud" });
                // Three months ago the admin's speaker spoke at Nord, so Nord comes before Sud in
                // the rotation.
                data["Programma"] = new JArray(Prog("P1", day.AddMonths(-3), "CON002", "CON001", "ORA0001", 1));
            });
            Start();
            host.Tab("Programma");
            Day(day);
            TitleButton("icon_aggiungi");
            Tap("Seleziona un Oratore");
            host.WaitFor(() => Screen<SelezionaOratore>() != null);
            // The unavailable Nord speaker is hidden while the availability switch is on.
            Assert.DoesNotContain(host.Run(() => Items(One<ListView>()).Cast<Talk.Models.Helper.OratoreData>()), o => o.Oratore.Nome == "Luca");
            host.Run(() => One<Switch>(w => w.StyleId == "SwitchDisp").IsToggled = false);
            var speakers = host.Run(() => Items(One<ListView>()).Cast<Talk.Models.Helper.OratoreData>().ToDictionary(o => o.Oratore.Nome));
            // With the switch off he is listed, along with his reason.
            Assert.Equal("Non disponibile nel periodo indicato", speakers["Luca"].Motivazione);
            host.Answer("Ok");
            Pick<Talk.Models.Helper.OratoreData>(o => o.Oratore.Nome == "Luca");
            // Picking him anyway only shows a refusal, and the selection page stays open.
            host.WaitFor(() => host.Output.Contains("Non è possibile selezionare questo Oratore"));
            Assert.NotNull(Screen<SelezionaOratore>());

            // Mario, for Nord again before Sud: the rotation warning, which he may pass.
            Back();
            Back();
            Segment(1);
            Day(day);
            TitleButton("icon_aggiungi");
            Tap("Seleziona una Congregazione");
            Pick<Congregazione>(c => c.Nome == "Nord");
            Tap("Seleziona un Oratore");
            host.WaitFor(() => Screen<SelezionaOratore>() != null);
            host.Run(() => One<Switch>(w => w.StyleId == "SwitchDisp").IsToggled = false);
            // Single shows the admin's speaker is the only one listed for Nord, and he carries the
            // rotation warning.
            Assert.Equal(Talk.Utils.Settings.ROTAZIONE_KO, host.Run(() => Items(One<ListView>()).Cast<Talk.Models.Helper.OratoreData>().Single().Motivazione));
        }

        [Fact]
        public void Delete_AnExternalTalkWhereTheHostHasNoAdmin()
        {
            var day = DateTime.Today.AddDays(6);
            // The host has no admin, so deleting the external talk notifies only one tag.
            Seed(data => { TalkSession.NordWithoutAdmin(data); data["Programma"] = new JArray(Prog("P2", day, "CON002", "CON001", "ORA0001", 1)); });
            Start();
            host.Tab("Programma");
            Segment(1);
            Day(day);
            host.Answer("Elimina");
            Select(Shown()[0]);
            // The talk is still deleted locally even though one side cannot be told.
            host.WaitFor(() => Shown().Count == 0);
            Assert.Equal("246813579-DEMO", server.Server.Talk.Notifications().Single()["tag"]);
        }

        // ---- Helpers ----

        /// <summary>Starts Talk on the test's folder and logs in (the admin unless told).</summary>
        void Start(bool admin = true)
        {
            // Seeds the default demo data only when no data file exists, so a test's own Seed call
            // is not overwritten.
            if (!File.Exists(Path.Combine(folder, "realm", "DEMO.json")))
                Seed(data => { });
            // Replaces the host field that all other helpers use.
            host = TalkSession.StartTalk(folder);
            // The last argument accepts the terms screen shown at login.
            host.Login(admin ? TalkSession.AdminCode : TalkSession.SpeakerCode, admin ? TalkSession.AdminPassword : TalkSession.SpeakerPassword, "Accetto");
            // The admin's login is complete at five tabs, the plain speaker's at four.
            host.WaitFor(() => host.Tabs().Length == (admin ? 5 : 4));
        }

        /// <summary>The one view of type T on the screen that matches.</summary>
        T One<T>(Func<T, bool> match = null) where T : Element => host.Run(() => host.Find(match).Single());

        /// <summary>The speakers listed on the outline's speaker page on the screen.</summary>
        string[] Speakers() => host.Run(() => Items(host.Find<OratoreView>().Single().ListaOratori).Cast<OratoreDiscorso>().Select(o => o.Nominativo).ToArray());

        /// <summary>Opens a notification for that day, as the push service would (the segment Esterni).</summary>
        void Notify(DateTime day) => host.Run(() =>
            Com.OneSignal.OneSignal.Current.OpenNotification(new Dictionary<string, object> { ["TAB"] = "1", ["DATA"] = day.ToString("yyyyMMdd") }));

        /// <summary>Waits for the Excel document in the cache folder and gives its cells' text.</summary>
        string Excel(string name)
        {
            // The path comes from the name given, so each export is read from its own file.
            string path = Path.Combine(folder, "cache", name);
            // The file can exist before writing ends, so the wait also needs the loading view
            // gone.
            host.WaitFor(() => File.Exists(path) && !host.Find<LoadingView>().Any());
            // MiniExcel gives each row as a dictionary of columns; every cell value is joined with
            // "|" into one string for Contains checks.
            var text = string.Join("|", MiniExcelLibs.MiniExcel.Query(path).SelectMany(row => ((IDictionary<string, object>)row).Values));
            // Deleting the file lets a later export of the same name be waited on afresh.
            File.Delete(path);
            return text;
        }

        /// <summary>The back button, then waits for the page beneath.</summary>
        void Back()
        {
            // Keeps the current top page so the wait can tell when a different page is on top.
            var top = Screen<Page>();
            // Pops the navigation stack of the current tab, which must be a NavigationPage.
            host.Run(() => ((NavigationPage)((TabbedPage)host.App.MainPage).CurrentPage).PopAsync());
            host.WaitFor(() => Screen<Page>() != top);
        }

        /// <summary>Taps the row of the Programma list shown.</summary>
        void Select(object row) => host.Run(() => host.Find<ListView>(l => l.IsVisible && Items(l).Contains(row)).Single().SelectedItem = row);

        /// <summary>Taps the frame that shows the label of that text.</summary>
        void Tap(string text)
        {
            // Matches frames by a visible label anywhere inside them; LastOrDefault takes the last
            // match Find gives.
            Func<Frame> frame = () => host.Find<Frame>(f => Tree(f).OfType<Label>().Any(l => l.Text == text && l.IsVisible)).LastOrDefault();
            // The frame may appear only after navigation, so the wait runs before the tap.
            host.WaitFor(() => frame() != null);
            // Fires the frame's first gesture recognizer, re-finding the frame on the main thread.
            host.Run(() => ((TapGestureRecognizer)frame().GestureRecognizers[0]).SendTapped(frame()));
        }

        /// <summary>Waits for the list of T on the screen and selects the row that matches.</summary>
        void Pick<T>(Func<T, bool> match)
        {
            // Waits until a visible list shows a matching row, since selection pages fill after
            // they are pushed.
            host.WaitFor(() => host.Find<ListView>(l => l.IsVisible && Items(l).OfType<T>().Any(match)).Any());
            host.Run(() =>
            {
                // Searched again inside Run because the list can change between the wait and the
                // tap.
                var list = host.Find<ListView>(l => l.IsVisible && Items(l).OfType<T>().Any(match)).First();
                list.SelectedItem = Items(list).OfType<T>().First(match);
            });
        }

        /// <summary>Clicks the toolbar item of that text on the page on top.</summary>
        void Toolbar(string text)
        {
            // Toolbar items may be added after the page appears, so the wait covers them too.
            host.WaitFor(() => host.Find<Page>().Last().ToolbarItems.Any(t => t.Text == text));
            // Activate goes through IMenuItemController, which runs the item's command as a click
            // would.
            host.Run(() => ((IMenuItemController)host.Find<Page>().Last().ToolbarItems.Single(t => t.Text == text)).Activate());
        }

        /// <summary>Clicks the title-bar button with that icon of the page on top.</summary>
        void TitleButton(string icon) => host.Run(() =>
            Tree(NavigationPage.GetTitleView(host.Find<Page>().Last())).OfType<Button>().Single(b => (b.ImageSource as FileImageSource)?.File == icon).SendClicked());

        /// <summary>A talk of the programme: where, whose speaker's congregation, the speaker, the outline.</summary>
        static JObject Prog(string id, DateTime day, string cong, string congEsterna, string oratore, int discorso, bool provvisorio = false) =>
            new JObject { ["_partition"] = "DEMO", ["_id"] = id, ["Data"] = new DateTimeOffset(day).ToString("o"), ["Congregazione"] = cong,
                ["CongregazioneEsterna"] = congEsterna, ["Oratore"] = oratore, ["Discorso"] = discorso, ["IsStandard"] = true, ["IsProvvisorio"] = provvisorio };

        /// <summary>Shows the day's month with the calendar's arrows, then clicks the day.</summary>
        void Day(DateTime day)
        {
            // Found once, outside Run, so the loop reads the same calendar while it changes month.
            var calendar = One<XamForms.Controls.Calendar>();
            host.Run(() =>
            {
                // Compares months as Year × 12 + Month. Example: shown month 11 of one year and
                // target month 2 of the next give 12Y + 11 and 12Y + 14, so three ">" clicks; a
                // target before StartDate clicks "<" instead.
                while (calendar.StartDate.Year * 12 + calendar.StartDate.Month != day.Year * 12 + day.Month)
                    Tree(calendar).OfType<Button>().First(b => b.Text == (calendar.StartDate < day ? ">" : "<")).SendClicked();
                // The day button is found by its number text, taking the first match in the tree.
                Tree(calendar).OfType<Button>().First(b => b.Text == day.Day.ToString()).SendClicked();
            });
        }

        /// <summary>The calendar's button of that day (of the month shown).</summary>
        Button DayButton(DateTime day) => host.Run(() => Tree(One<XamForms.Controls.Calendar>()).OfType<Button>().First(b => b.Text == day.Day.ToString()));

        /// <summary>Taps the segment of the Programma tab's segmented control on the screen.</summary>
        void Segment(int i) => host.Run(() => host.Find<SegmentedControl.FormsPlugin.Abstractions.SegmentedControl>(c => c.IsVisible).Single().SelectedSegment = i);

        /// <summary>The rows of the Programma list shown (interni, esterni, personali or prenotazioni).</summary>
        IList Shown() => host.Run(() => Items(host.Find<ListView>(l => l.IsVisible && l.ItemsSource != null && !(l.ItemsSource is List<string>)).Single()));

        /// <summary>
        /// Puts the demo partition in the test's data folder, changed by edit; the outlines' PDF
        /// addresses point at the test's server.
        /// </summary>
        void Seed(Action<JObject> edit) => TalkSession.SeedDemo(folder, data =>
        {
            foreach (JObject discorso in data["Discorso"].Where(d => (string)d["Pdf"] != null))
                discorso["Pdf"] = ((string)discorso["Pdf"]).Replace("127.0.0.1:8765", "127.0.0.1:" + server.Server.Port);
            edit(data);
        });

        /// <summary>The view of type T that matches in row i of the list (call on the main thread).</summary>
        static T Cell<T>(ListView list, int i, Func<T, bool> match = null) where T : Element =>
            Tree(((ITemplatedItemsView<Cell>)list).TemplatedItems[i]).OfType<T>().First(e => match == null || match(e));

        /// <summary>
        /// Walks the element and its LogicalChildren depth-first, the element before its children.
        /// </summary>
        static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(e.LogicalChildren.SelectMany(Tree));

        /// <summary>The page on top, if it is a T.</summary>
        T Screen<T>() where T : Page => host.Run(() => host.Find<Page>().Last() as T);

        static IList Items(ListView list) => Items(list.ItemsSource);

        /// <summary>
        /// A null source gives an empty list, so waits and counts can run before the list is bound
        /// without throwing.
        /// </summary>
        static IList Items(IEnumerable source) => source?.Cast<object>().ToList() ?? new List<object>();
    }
}
