using System.IO;
using System.Threading.Tasks;
using TalkHost;
using Xamarin.Forms;
using Xunit;

namespace Talk.Tests
{
    [Collection("Forms")]
    public class HostTests
    {
        class PropertiesApp : Application
        {
            public string Codice;

            public PropertiesApp()
            {
                // Read in the constructor, as App reads the saved login.
                if (Properties.ContainsKey("CODICE"))
                    Codice = (string)Properties["CODICE"];
                MainPage = new ContentPage();
            }
        }

        // The saved login rests on Application.Properties saved in one run being there in the next.
        [Fact]
        public async Task PropertiesSavedInOneRunAreThereInTheNext()
        {
            string folder;
            using (Host host = Host.Start(() => new PropertiesApp()))
            {
                folder = host.DataFolder;
                await host.Run(() =>
                {
                    host.App.Properties["CODICE"] = "1234-AB";
                    return host.App.SavePropertiesAsync();
                });
            }
            using (Host host = Host.Start(() => new PropertiesApp(), folder))
                Assert.Equal("1234-AB", ((PropertiesApp)host.App).Codice);
            Directory.Delete(folder, true);
        }
    }
}
