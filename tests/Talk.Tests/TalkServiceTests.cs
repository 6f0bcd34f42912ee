using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Talk.Utils;
using TalkHost;
using Xamarin.Forms;
using Xunit;

namespace Talk.Tests
{
    // The reply rules of App's services, against the local server in-process (TALK_SERVER), with
    // an Application on the host's stand-in for Application.Current and Device.
    [Collection("Forms")]
    public class TalkServiceTests : IDisposable
    {
        readonly TalkServer.Server server;
        readonly Host host;

        public TalkServiceTests()
        {
            host = Host.Start(() => new Application { MainPage = new ContentPage() });
            server = TalkServer.Server.Start(0);
            server.Log = null;
            Serve("");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TALK_SERVER", null);
            server.Stop();
            host.Stop();
            Directory.Delete(host.DataFolder, true);
        }

        void Serve(string path) => Environment.SetEnvironmentVariable("TALK_SERVER", "http://127.0.0.1:" + server.Port + path);

        T Await<T>(Func<Task<T>> call)
        {
            var task = host.Run(call);
            Assert.True(task.Wait(10000));
            return task.Result;
        }

        void Await(Func<Task> call) => Await(async () => { await call(); return 0; });

        // "<RealmApp>:<version>" sets RealmApp and VersioneMinima and is kept in RESPONSE_STRING;
        // "@<message>" is a maintenance message; a non-200 reply or no server falls back to the
        // reply kept.
        [Fact]
        public void TalkRealmAppReadsTheReplyOrFallsBackToTheOneKept()
        {
            server.Talk.SetConfiguration("app-1", 7, "Lavori in corso");
            Await(() => App.TalkRealmApp());
            Assert.Equal("Lavori in corso", App.MessaggioErrore);
            Assert.False(App.IsVersioneDisponibile);

            server.Talk.SetConfiguration("app-1", 7);
            Await(() => App.TalkRealmApp());
            Assert.Null(App.MessaggioErrore);
            Assert.Equal("app-1", App.RealmApp);
            Assert.Equal(7, App.VersioneMinima);
            Assert.Equal("app-1:7", host.Run(() => Application.Current.Properties["RESPONSE_STRING"]));

            server.Talk.SetConfiguration("app-2", 9);
            foreach (var giu in new Action[] { () => Serve("/nessuno"), server.Stop })
            {
                giu();
                App.RealmApp = null;
                App.VersioneMinima = 0;
                Await(() => App.TalkRealmApp());
                Assert.Equal("app-1", App.RealmApp);
                Assert.Equal(7, App.VersioneMinima);
            }
        }

        // True when the service answers OK, false on KO (no tag or title) or with no server.
        [Fact]
        public void TalkNotificationServiceIsTrueOnlyForOk()
        {
            var notifica = new Dictionary<string, string> { { "tag", "123-DEMO" }, { "titolo", "Discorso" }, { "messaggio", "m" }, { "tab", "0" }, { "data", "20300310" } };
            Assert.True(Await(() => App.TalkNotificationService(notifica, Settings.TALK_NOTIFICATION_SERVICE)));
            Assert.Equal("20300310", server.Talk.Notifications()[0]["data"]);
            notifica.Remove("titolo");
            Assert.False(Await(() => App.TalkNotificationService(notifica, Settings.TALK_NOTIFICATION_SERVICE)));
            server.Stop();
            notifica["titolo"] = "Discorso";
            Assert.False(Await(() => App.TalkNotificationService(notifica, Settings.TALK_NOTIFICATION_SERVICE)));
        }
    }
}
