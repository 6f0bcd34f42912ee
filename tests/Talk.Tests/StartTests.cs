using System.IO;
using Xunit;

namespace Talk.Tests
{
    // The start as on a phone: the login through Impostazioni, the saved login at the next start.
    [Collection("Forms")]
    public class StartTests : IClassFixture<TalkServerFixture>
    {
        [Fact]
        public void AdminLogsInSeesFiveTabsAndIsRestoredAtTheNextStart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "talk-" + System.Guid.NewGuid().ToString("N"));
            using (var host = TalkSession.StartTalk(folder))
            {
                Assert.Equal(new[] { "Programma", "Impostazioni" }, host.Tabs());
                host.Login(TalkSession.AdminCode, TalkSession.AdminPassword, "Accetto");
                host.WaitFor(() => host.App.MainPage is Xamarin.Forms.TabbedPage t && t.Children.Count == 5);
                host.Run(() => host.App.SendSleep());
            }
            using (var host = TalkSession.StartTalk(folder))
                host.WaitFor(() => host.App.MainPage is Xamarin.Forms.TabbedPage t && t.Children.Count == 5, 20000);
        }
    }
}
