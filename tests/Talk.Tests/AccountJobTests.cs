/*
 * Drives Talk.App's settings tab (login, account and circuit administration) end to end through a
 * Host that starts the app on a per-test temporary folder, with one TalkServerFixture shared by
 * the whole class. Each test logs in through host.Login and passes, in order, the answers the
 * dialogs raised along the way will get. It then waits until the number of tabs matches the role:
 * 2 logged out, 4 for a speaker, 5 for an admin. Checks read the visible controls on the UI thread
 * through host.Run, or the app's Realm store through Db. The constructor starts the host and
 * Dispose stops it and removes the folder, so no test sees another's data on disk; a few tests
 * stop and restart on the same folder to check what persists.
 */
using System;
using System.IO;
using System.Linq;
using Talk.Models;
using TalkHost;
using Xamarin.Forms;
using Xunit;
using Switch = Xamarin.Forms.Switch;

namespace Talk.Tests
{
    // Login, account and circuit administration (the Impostazioni tab), each job from Talk.App's
    // start on the host's stand-in, on the demo circuit, as a user does it.
    [Collection("Forms")]
    public class AccountJobTests : IClassFixture<TalkServerFixture>, IDisposable
    {
        /// <summary>
        /// xUnit builds this fixture once for the class, so every test here talks to the same
        /// server instance and sees any configuration a test sets on it.
        /// </summary>
        readonly TalkServerFixture server;
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh, uniquely
        /// named data folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "talk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly because AdminSetsTheRotationWarning stops the host, reseeds the folder and
        /// starts a new one.
        /// </summary>
        Host host;

        public AccountJobTests(TalkServerFixture server)
        {
            this.server = server;
            // Starting here means every test begins at the app's first screen, logged out, with
            // two tabs.
            host = TalkSession.StartTalk(folder);
        }

        public void Dispose()
        {
            // The host is stopped before the folder is deleted, so the app no longer holds its
            // files.
            host.Stop();
            // Cleared because AdminDeletesAllAppDataWithoutALine sets it to "none" to cut the
            // network.
            Environment.SetEnvironmentVariable("TALK_NETWORK", null);
            // A failed delete is swallowed so leftover files never fail a test that already
            // passed.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        // ---- Helpers ----

        int TabCount => host.Tabs().Length;

        /// <summary>Logs in and waits for the role tabs (count) to be there.</summary>
        void LogIn(string code, string password, int tabs, params string[] answers)
        {
            // The answers are given to the dialogs the login raises, in order, such as "Accetto"
            // for the first privacy notice.
            host.Login(code, password, answers);
            // Login completes asynchronously; the tab count is the only sign that the role's tabs
            // are in place.
            host.WaitFor(() => TabCount == tabs);
        }

        void LogOut()
        {
            // Esci is found by its button text.
            host.Click("Esci");
            // Two tabs is the logged-out layout, the same count the app starts with.
            host.WaitFor(() => TabCount == 2);
        }

        /// <summary>The switch in the row labelled text on the screen.</summary>
        Switch SwitchOf(string text) => host.Find<StackLayout>(s => s.Children.OfType<Label>().Any(l => l.Text == text))
            .First().Children.OfType<Switch>().First();

        /// <summary>
        /// Takes the first Entry with that placeholder; First throws if the current screen has
        /// none.
        /// </summary>
        Entry EntryOf(string placeholder) => host.Find<Entry>(e => e.Placeholder == placeholder).First();

        /// <summary>
        /// Alerts are written to host.Output, so an alert counts as shown once its title appears
        /// there.
        /// </summary>
        void WaitForAlert(string title) => host.WaitFor(() => host.Output.Contains(title));

        /// <summary>
        /// Reads a record straight from the app's Realm by primary key; every caller wraps it in
        /// host.Run, so the read happens on the thread the app uses.
        /// </summary>
        static T Db<T>(string id) where T : Realms.RealmObject => App.realmDataStore.vRealmDb.Find<T>(id);

        // ---- Jobs ----

        // The collaborator code the admin hands out, with the collaborator password, gives the
        // read-only viewer; the super-admin code logs in as the circuit's admin with the tools.
        [Fact]
        public void CollaboratorAndSuperAdminLogIn()
        {
            // The admin's first login answers the privacy notice and ends with five tabs.
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            // The collaborator code is the last Entry whose text ends with the circuit suffix
            // "-DEMO".
            string code = host.Run(() => host.Find<Entry>(e => e.Text != null && e.Text.EndsWith("-DEMO")).Last().Text);
            // The expected code is the absolute value of the hash of the string "CORA0001"
            // followed by "-DEMO", computed here in the same process that runs the app.
            Assert.Equal(Math.Abs(("C" + "ORA0001").GetHashCode()) + "-DEMO", code);
            LogOut();
            // No answers are passed, so any dialog raised here gets none.
            host.Login(code, "<COLLABORATOR_PASSWORD>");
            // The collaborator ends with two tabs, the same count as logged out, so the test waits
            // for the Esci button instead of a tab count.
            host.WaitFor(() => host.Find<Button>(b => b.Text == "Esci").Any());
            Assert.Equal(new[] { "Programma", "Impostazioni" }, host.Tabs());
            Assert.Equal("Collaboratore", host.Run(() => EntryOf("Nome").Text));
            // The viewer is read-only: there is no Cambia Password button.
            Assert.False(host.Run(() => host.Find<Button>(b => b.Text == "Cambia Password").Any()));
            LogOut();
            // The super-admin code logs in with an empty password and no privacy answer, and gets
            // the admin's five tabs.
            LogIn("250613-DEMO", "", 5);
            Assert.Equal("Mario", host.Run(() => EntryOf("Nome").Text));
            // Sana Codici is one of the tools only this login shows.
            Assert.True(host.Run(() => host.Find<Button>(b => b.Text == "Sana Codici").Any()));
        }

        // A first login asks for the privacy notice; refused, nothing opens; accepted, it is kept.
        [Fact]
        public void PrivacyRefusedThenAccepted()
        {
            // host.Login rather than LogIn, because after a refusal the count stays at 2 and there
            // is nothing to wait for.
            host.Login(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, "Rifiuto");
            Assert.Equal(2, TabCount);
            // The refusal is stored: PrivacyOk stays false.
            Assert.False(host.Run(() => Db<Oratore>("ORA0002").PrivacyOk));
            // The notice is asked again on the next login; this time it is accepted and the
            // speaker's four tabs open.
            LogIn(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, 4, "Accetto");
            Assert.True(host.Run(() => Db<Oratore>("ORA0002").PrivacyOk));
        }

        // Esci goes back to two tabs and forgets the login at the next start.
        [Fact]
        public void LogOutForgetsTheLogin()
        {
            LogIn(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, 4, "Accetto");
            LogOut();
            // An enabled Accedi shows the login form is usable again.
            Assert.True(host.Run(() => host.Find<Button>(b => b.Text == "Accedi" && b.IsEnabled).Any()));
            // SendSleep runs the app's sleep handling, which in Xamarin.Forms also saves
            // Application.Properties, before the host stops.
            host.Run(() => host.App.SendSleep());
            host.Stop();
            // A new host on the same folder is a fresh start that reads what the last run saved;
            // using stops it at the end.
            using (var next = TalkSession.StartTalk(folder))
            {
                // The stored code is an empty string after logout, not a missing key, since the
                // indexer would throw on a missing one.
                Assert.Equal("", next.Run(() => next.App.Properties["CODICE"]));
                Assert.Equal(2, next.Tabs().Length);
            }
        }

        // Cambia Password; the next login checks the new password.
        [Fact]
        public void ChangedPasswordIsTheOneTheNextLoginChecks()
        {
            LogIn(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, 4, "Accetto");
            // The same password twice; the success alert is the one waited for.
            ChangePassword("nuova123", "nuova123", "Password aggiornata con successo");
            // On success the app leaves the change-password page.
            host.WaitFor(() => !(host.Screen is Talk.Views.CambioPwdPage));
            LogOut();
            // The login succeeds only with the new password; no privacy answer is needed because
            // it was accepted earlier in this test.
            LogIn(TalkSession.SpeakerCode, "nuova123", 4);
        }

        void ChangePassword(string password, string again, string alert)
        {
            // The "Ok" answer is given before the clicks, so the alert raised by Cambia gets it.
            host.Answer("Ok");
            host.Click("Cambia Password");
            // The page must be on screen before typing, because Type finds entries on the current
            // screen.
            host.WaitFor(() => host.Screen is Talk.Views.CambioPwdPage);
            // The two fields are found by their placeholder text.
            host.Type("inserisci la nuova password", password);
            host.Type("ripeti la nuova password", again);
            host.Click("Cambia");
            // The alert text tells success from each refusal, so callers pass the one they expect.
            WaitForAlert(alert);
        }

        // The reserve switch makes the speaker a reserve speaker.
        [Fact]
        public void SpeakerBecomesReserve()
        {
            LogIn(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, 4, "Accetto");
            // Toggling on the UI thread is enough; the store is read right after without a wait,
            // so the change is written as the switch turns.
            host.Run(() => SwitchOf("Disponibile come Oratore di Riserva").IsToggled = true);
            Assert.True(host.Run(() => Db<Oratore>("ORA0002").IsRiserva));
        }

        // The collaborator code: its credentials copied, and its reminder document opened.
        [Fact]
        public void CollaboratorCredentialsCopiedAndDocumentOpened()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            // The same lookup as in CollaboratorAndSuperAdminLogIn: the last Entry ending in
            // "-DEMO".
            string code = host.Run(() => host.Find<Entry>(e => e.Text != null && e.Text.EndsWith("-DEMO")).Last().Text);
            // Dismissed without a choice, the sheet does nothing.
            host.Dismissing(TapCollaboratorCode);
            // One answer for each of the next two taps, in order: the first copies, the second
            // makes the reminder.
            host.Answer("Copia Credenziali di Accesso", "Genera Promemoria Credenziali di Accesso");
            TapCollaboratorCode();
            // Waits until the copy has reached the clipboard, which reads null until then.
            host.WaitFor(() => Xamarin.Essentials.Clipboard.GetTextAsync().Result != null);
            // The credentials are two lines: "User: " with the code, then "Password: ".
            Assert.StartsWith("User: " + code + "\nPassword: ", Xamarin.Essentials.Clipboard.GetTextAsync().Result);
            TapCollaboratorCode();
            // The reminder is expected as a PDF in the data folder's cache subfolder.
            string opened = Path.Combine(folder, "cache", "CredenzialiAccesso.pdf");
            // Waits for the file and for the loading view to close, so generation has ended before
            // the file is read.
            host.WaitFor(() => File.Exists(opened) && !(host.Screen is Talk.Views.LoadingView));
            // A PDF file begins with the "%PDF" marker.
            Assert.StartsWith("%PDF", File.ReadAllText(opened));
        }

        /// <summary>
        /// The collaborator row is the StackLayout that has a gesture and whose first child is an
        /// Entry; its first recognizer gets the tap, because a row has no text to click.
        /// </summary>
        void TapCollaboratorCode() => host.Run(() =>
        {
            var layout = host.Find<StackLayout>(s => s.GestureRecognizers.Count > 0 && s.Children.FirstOrDefault() is Entry).First();
            ((TapGestureRecognizer)layout.GestureRecognizers[0]).SendTapped(layout);
        });

        // Privacy Policy > shows the circuit's privacy text.
        [Fact]
        public void PrivacyPolicyShowsTheCircuitText()
        {
            LogIn(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, 4, "Accetto");
            host.Run(() =>
            {
                // The privacy policy row is the first Frame on screen that has a gesture
                // recognizer.
                var frame = host.Find<Frame>(f => f.GestureRecognizers.Count > 0).First();
                ((TapGestureRecognizer)frame.GestureRecognizers[0]).SendTapped(frame);
            });
            host.WaitFor(() => host.Find<Talk.Views.PrivacyView>().Any());
            // The policy text is shown in an Editor and starts with the circuit's wording.
            Assert.StartsWith("I dati inseriti", host.Run(() => host.Find<Editor>().First().Text));
        }

        // A minimum version above the app's asks to update, and leaves the user logged out.
        [Fact]
        public void MinimumVersionAboveTheAppsAsksToUpdate()
        {
            // Sets the "talk-local" configuration's minimum version to 2, which this test treats
            // as above the app's own version.
            server.Server.Talk.SetConfiguration("talk-local", 2);
            // The answer picks the prompt's update button.
            host.Login(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, "Aggiorna da Google Play");
            // The host writes "update: " to its output when the app opens the store page.
            host.WaitFor(() => host.Output.Contains("update: "));
            Assert.Contains("E' necessario aggiornare l'App", host.Output);
            // The update prompt leaves the user logged out, with the two tabs.
            Assert.Equal(2, TabCount);
            // Impostazioni remains the selected tab.
            Assert.Equal("Impostazioni", host.Run(() => ((TabbedPage)host.App.MainPage).CurrentPage.Title));
        }

        // The admin edits the circuit's name and overseer.
        [Fact]
        public void AdminEditsCircuitNameAndOverseer()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            // There is no save button; the values are checked after logging out and back in to
            // show they were stored.
            host.Type("Nome Circoscrizione", "Circoscrizione Nuova");
            host.Type("Nome e Cognome Sorvegliante", "Anna Neri");
            LogOut();
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5);
            Assert.Equal("Circoscrizione Nuova", host.Run(() => EntryOf("Nome Circoscrizione").Text));
            // The overseer is not shown after the new login, so it is read from the circuit's
            // Realm record.
            Assert.Equal("Anna Neri", host.Run(() => Db<Circoscrizione>("DEMO").Sorvegliante));
        }

        // Booking on/off (off also ends "mandatory"), mandatory, and the days to expiry.
        [Fact]
        public void AdminSetsBookingOptions()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            // The switch is found by its label; the "15gg" in the label is part of the text as
            // shown.
            host.Run(() => SwitchOf("Prenotazione obbligatoria dopo 15gg").IsToggled = true);
            // Index 2 of the expiry picker is 15 days, as the next checks show.
            host.Run(() => host.Find<Picker>(p => p.Title == "Giorni scadenza").First().SelectedIndex = 2);
            // The same Realm record is read again after the later switch change without fetching
            // it anew, so the record shows the latest values.
            var circuit = host.Run(() => Db<Circoscrizione>("DEMO"));
            Assert.True(circuit.PrenotazioneObbligatoria);
            Assert.Equal(15, circuit.GiorniScadenzaPrenotazione);
            // Turning booking off also clears "mandatory", in the store and on its switch.
            host.Run(() => SwitchOf("Attiva meccanismo di Prenotazione").IsToggled = false);
            Assert.False(circuit.Prenotazione);
            Assert.False(circuit.PrenotazioneObbligatoria);
            Assert.False(host.Run(() => SwitchOf("Prenotazione obbligatoria dopo 15gg").IsToggled));
        }

        // A congregation switched off in "Congregazioni con Prenotazione" stops using bookings.
        [Fact]
        public void AdminExcludesACongregationFromBookings()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            OpenBookingCongregations();
            // Switches off the second congregation's row; Rows follows the list's order.
            host.Run(() => Rows()[1].IsToggled = false);
            // Given for the alert the save raises.
            host.Answer("Ok");
            // Salva is a toolbar item, not a button, so it is triggered through
            // IMenuItemController.Activate.
            host.Run(() => ((IMenuItemController)host.Find<Talk.Views.GestionePrenotazioniView>().First().ToolbarItems.Single(t => t.Text == "Salva")).Activate());
            WaitForAlert("Preferenze salvate con successo");
            // After saving the app returns to the settings view; reopening the list reads the
            // saved choice back.
            host.WaitFor(() => host.Find<Talk.Views.ImpostazioniView>().Any());
            OpenBookingCongregations();
            // The first row is still on and the second off.
            Assert.Equal(new[] { true, false }, host.Run(() => Rows().Select(r => r.IsToggled).ToArray()));
            // Each switched-off congregation is stored as a PrenotazioneEsclusa record; only
            // "Nord" is.
            Assert.Equal(new[] { "Nord" }, host.Run(() =>
                App.realmDataStore.vRealmDb.All<PrenotazioneEsclusa>().Select(p => p.Congregazione.Nome).ToArray()));
        }

        void OpenBookingCongregations()
        {
            // The way into the booking congregations is the button whose image is "icon_detail".
            host.Run(() => host.Find<Button>(b => b.ImageSource is FileImageSource f && f.File == "icon_detail").First().SendClicked());
            host.WaitFor(() => host.Find<Talk.Views.GestionePrenotazioniView>().Any());
        }

        /// <summary>The switches of the congregations' rows in GestionePrenotazioniView.</summary>
        Switch[] Rows()
        {
            // Each row is a ViewCell whose view is a Grid; the row's switch is the Grid's first
            // Switch, and the rows keep the list's item order.
            var list = host.Find<ListView>().First();
            return ((ITemplatedItemsView<Cell>)list).TemplatedItems.Cast<ViewCell>()
                .Select(cell => ((Grid)cell.View).Children.OfType<Switch>().First()).ToArray();
        }

        // The rotation warning and the number of congregations to rotate through (five
        // congregations: the picker offers 1 to 3).
        [Fact]
        public void AdminSetsTheRotationWarning()
        {
            // Stopped first so the seed data can be rewritten before the next start.
            host.Stop();
            TalkSession.SeedDemo(folder, data =>
            {
                // Three congregations are added at the front of the seed, making five in all.
                var congregazioni = (Newtonsoft.Json.Linq.JArray)data["Congregazione"];
                foreach (var (id, nome) in new[] { ("CON005", "Sud"), ("CON004", "Ovest"), ("CON003", "Est") })
                    congregazioni.Insert(0, new Newtonsoft.Json.Linq.JObject { ["_id"] = id, ["Nome"] = nome });
            });
            // The new host replaces the field, so Dispose stops this one.
            host = TalkSession.StartTalk(folder);
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            var picker = host.Run(() => host.Find<Picker>(p => p.Title == "Numero di congregazioni").First());
            // With five congregations the picker offers 1 to 3.
            Assert.Equal(new[] { "1 congregazioni", "2 congregazioni", "3 congregazioni" }, host.Run(() => picker.Items.ToArray()));
            // Index 1 is selected before any change.
            Assert.Equal(1, host.Run(() => picker.SelectedIndex));
            host.Run(() => SwitchOf("Attiva Warning di Rotazione").IsToggled = true);
            // Index 2 is "3 congregazioni", stored as RotazioneNumeroMinimo 3.
            host.Run(() => picker.SelectedIndex = 2);
            var circuit = host.Run(() => Db<Circoscrizione>("DEMO"));
            Assert.True(circuit.Rotazione);
            Assert.Equal(3, circuit.RotazioneNumeroMinimo);
        }

        // The admin picks a speaker, then Esci + Accedi logs in as that speaker, with no privacy notice.
        [Fact]
        public void AdminImpersonatesASpeaker()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            host.Run(() =>
            {
                var picker = host.Find<Picker>(p => p.Title == "Seleziona un Oratore da impersonificare").First();
                // The speaker is taken from the picker's items by name; Single throws unless
                // exactly one matches.
                picker.SelectedItem = picker.ItemsSource.Cast<Oratore>().Single(o => o.Nome == "Luca");
            });
            LogOut();
            // Accedi with the form left as it is logs in as the picked speaker, with the speaker's
            // four tabs.
            host.Click("Accedi");
            host.WaitFor(() => TabCount == 4);
            Assert.Equal("Luca", host.Run(() => EntryOf("Nome").Text));
            // The privacy alert appears only once in the whole output, from the admin's first
            // login, so the impersonated login never asked.
            Assert.Single(host.Output.Split('\n'), line => line == "alert: Informativa Privacy");
        }

        // "Elimina Dati App", confirmed twice, wipes the circuit and its configuration and logs out.
        [Fact]
        public void AdminDeletesAllAppData()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            // One answer for the first question and one for the second confirmation.
            host.Answer("Elimina Dati App", "Conferma Elimina Dati App");
            host.Click("Elimina Dati App");
            // The app is logged out and the login form is enabled again.
            host.WaitFor(() => TabCount == 2 && host.Find<Button>(b => b.Text == "Accedi" && b.IsEnabled).Any());
            string realm = Path.Combine(folder, "realm");
            string config = Path.Combine(realm, "PUBLIC.json");
            // The public configuration file must exist again and no longer mention the "DEMO"
            // circuit.
            host.WaitFor(() => File.Exists(config) && !File.ReadAllText(config).Contains("\"DEMO\""));
            // The circuit's own file no longer holds any Oratore data.
            Assert.DoesNotContain("Oratore", File.ReadAllText(Path.Combine(realm, "DEMO.json")));
            // Deleting left no unhandled error on the host.
            Assert.Null(host.Error);
        }

        // "Elimina Dati App" without a line: the reload of the configurations fails, which is shown, and the user is logged out.
        [Fact]
        public void AdminDeletesAllAppDataWithoutALine()
        {
            LogIn(TalkSession.AdminCode, TalkSession.AdminPassword, 5, "Accetto");
            // The network is cut only after login, so only the reload after the deletion fails;
            // Dispose clears the variable.
            Environment.SetEnvironmentVariable("TALK_NETWORK", "none");
            // The third answer closes the alert that reports the failed connection.
            host.Answer("Elimina Dati App", "Conferma Elimina Dati App", "Ok");
            host.Click("Elimina Dati App");
            // The user ends up logged out even though the reload failed.
            host.WaitFor(() => TabCount == 2 && host.Output.Contains("alert: Connessione non riuscita"));
            Assert.Null(host.Error);
        }

        // The super-admin tools run and report.
        [Fact]
        public void SuperAdminToolsRun()
        {
            LogIn("250613-DEMO", "", 5);
            // Three answers for the three tools that report with an alert.
            host.Answer("Ok", "Ok", "Ok");
            // ConsoleOutput returns what the tools write to the console while they run.
            string console = TalkSession.ConsoleOutput(() =>
            {
                foreach (string tool in new[] { "Notifica Discorsi", "Genera Lista Inactive", "Sana Codici", "Oscura Codici", "Ripristina Codici", "Refresh" })
                    host.Click(tool);
            });
            // One tool writes a semicolon-separated line per speaker: id, mail, full name, code
            // and a last field.
            Assert.Contains("ORA0002-fake;luca.bianchi@mail.example;Luca Bianchi;135792468-DEMO;oratore1\n", console);
            // Waits for the last reporting tool's alert; by then the earlier two are in the output
            // too.
            WaitForAlert("0 codici ripristinati");
            Assert.Contains("0 codici sanati", host.Output);
            Assert.Contains("0 codici oscurati", host.Output);
            Assert.Null(host.Error);
        }

        // ---- Mistakes the code checks for ----

        [Fact]
        public void MistakesAreRefused()
        {
            // Accedi with the code left empty: a code without "-<circuit>".
            host.Answer("Ok");
            // The settings tab is opened while logged out, with the code field left empty.
            host.Tab("Impostazioni");
            // Accedi with an empty code, which has no "-<circuit>" part.
            host.Click("Accedi");
            WaitForAlert("alert: Codice/Password non validi");
            LogIn(TalkSession.SpeakerCode, TalkSession.SpeakerPassword, 4, "Accetto");
            // "corta" has 5 characters, under the 6 the app asks for.
            ChangePassword("corta", "corta", "E' richiesta una password di almeno 6 caratteri");
            // The refusal keeps the change page open; only the repeat field is changed, so the two
            // no longer match.
            host.Type("ripeti la nuova password", "diversa");
            host.Answer("Ok");
            host.Click("Cambia");
            WaitForAlert("Password non corrette");
            // Neither refusal changed the stored password.
            Assert.Equal(TalkSession.SpeakerPassword, host.Run(() => Db<Oratore>("ORA0002").StrongPassword));
        }
    }
}
