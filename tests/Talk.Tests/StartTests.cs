/*
 * Drives the Talk app through TalkSession hosts against the shared TalkServerFixture server: each
 * test starts a host, logs in through the UI, waits on pages or on the recorded alert output, then
 * checks the tabs and what was saved.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Talk.Tests
{
    // The start as on a phone: the login through Impostazioni, the saved login at the next start, and
    // the logins the start refuses.
    [Collection("Forms")]
    public class StartTests : IClassFixture<TalkServerFixture>
    {
        readonly TalkServerFixture server;

        public StartTests(TalkServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void AdminLogsInSeesFiveTabsAndIsRestoredAtTheNextStart()
        {
            // A fresh folder per run, so the second start sees only what the first start saved
            // here.
            string folder = Path.Combine(Path.GetTempPath(), "talk-" + System.Guid.NewGuid().ToString("N"));
            using (var host = TalkSession.StartTalk(folder))
            {
                Assert.Equal(new[] { "Programma", "Impostazioni" }, host.Tabs());
                host.Login(TalkSession.AdminCode, TalkSession.AdminPassword, "Accetto");
                host.WaitFor(() => host.App.MainPage is TabbedPage t && t.Children.Count == 5);
                // The app is put to sleep as a phone would before closing, so the login is saved
                // before the second start reads it.
                host.Run(() => host.App.SendSleep());
            }
            // The same folder again: five tabs with no new login show the saved login was
            // restored.
            using (var host = TalkSession.StartTalk(folder))
                host.WaitFor(() => host.App.MainPage is TabbedPage t && t.Children.Count == 5, 20000);
        }

        // A password that is not the speaker's: the alert, no role tabs, nothing saved.
        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (var host = TalkSession.StartTalk())
            {
                host.Login(TalkSession.AdminCode, "sbagliata", "Ok");
                host.WaitFor(() => host.Output.Contains("alert: Codice/Password non validi") && host.Output.Contains("answer: Ok"));
                // Waiting for Accedi to be enabled again means the refused login has finished
                // before the tabs and properties are checked.
                host.WaitFor(() => host.Find<Button>(b => b.Text == "Accedi" && b.IsEnabled).Any());
                Assert.Equal(new[] { "Programma", "Impostazioni" }, host.Tabs());
                Assert.False(host.Run(() => host.App.Properties.ContainsKey("CODICE")));
            }
        }

        // The configuration service's maintenance reply: its message, and no circuit data is opened.
        [Fact]
        public void MaintenanceReplyShowsItsMessageAndLoadsNothing()
        {
            using (var host = TalkSession.StartTalk())
            {
                // Set before logging in, so this login gets the maintenance reply.
                server.Server.Talk.SetConfiguration("talk-local", 1, maintenance: "Manutenzione fino alle 18");
                host.Login(TalkSession.AdminCode, TalkSession.AdminPassword, "Ok");
                // The expected text uses the platform's line ending, matching how the output
                // records the alert.
                host.WaitFor(() => host.Output.Contains("alert: Talk App\n  Manutenzione fino alle 18".Replace("\n", System.Environment.NewLine))
                    && host.Output.Contains("answer: Ok"));
                Assert.Equal(new[] { "Programma", "Impostazioni" }, host.Tabs());
                // No DEMO.json under realm shows no circuit data was opened.
                Assert.False(File.Exists(Path.Combine(host.DataFolder, "realm", "DEMO.json")));
            }
        }
    }
}
