/*
 * Restores saved login state from the application's persisted Properties, starts OneSignal push
 * handling and builds the main page. It then kicks off a data load when a code was restored. The
 * static properties act as app-wide state that other pages read and write. MessagingCenter
 * subscriptions let other code ask for a data reload or an Oratori re-render without holding a
 * reference to the page. Static helpers post form-encoded requests through one shared HttpClient.
 * They report notification results, show PDFs and fetch the Realm configuration, which check()
 * parses into RealmApp, VersioneMinima or an error message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Com.OneSignal;
using Com.OneSignal.Abstractions;
using Talk.Models;
using Talk.Services;
using Talk.Utils;
using Talk.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Talk
{
    public partial class App : Xamarin.Forms.Application
    {

        public static String OrId { get; set; }

        public static Oratore Oratore { get; set; }
        public static bool Collaboratore { get; set; }

        public static Congregazione Congregazione { get; set; }

        public static Circoscrizione Circoscrizione { get; set; }

        public static bool Admin { get; set; }

        public static String CodCircoscrizione { get; set; }

        /// <summary>
        /// Zero means no stored code could be parsed; the constructor skips the initial Realm load
        /// in that case.
        /// </summary>
        public static int Hash { get; set; }
        public static String Password { get; set; }

        public static Discorso DiscorsoDaStabilire { get; set; }

        public static String PlayerId { get; set; }

        /// <summary>
        /// Set by check() from the number after the colon in the configuration response.
        /// </summary>
        public static int VersioneMinima { get; set; }

        public static string RealmApp { get; set; }

        /// <summary>
        /// Holds the configuration response text without its '@' prefix when the server reports an
        /// error, and null after a successful parse.
        /// </summary>
        public static string MessaggioErrore { get; set; }
        public static bool IsVersioneDisponibile { get; set; }
        public static RealmDataStore realmDataStore = null;
        public static bool NotifyOpen = false;
        /// <summary>
        /// One client is shared by every request helper here, so they reuse its connections.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();


        public App()
        {
            // Reset before parsing so that a missing or malformed stored code leaves Hash at 0.
            Hash = 0;
            realmDataStore = new RealmDataStore();
            RealmDataStore.SetProgressReporter(new ProgressReporter());
            if (Application.Current.Properties.ContainsKey("CODICE"))
            {
                // The stored code is expected as "number-code". For example, "123-AB" gives Hash
                // 123 and CodCircoscrizione "AB". Any other count of dash-separated parts skips
                // the restore entirely.
                var codice = Application.Current.Properties["CODICE"].ToString().Split('-');
                if (codice.Length == 2)
                {
                    // A non-numeric first part or a missing ORID key throws here and is swallowed.
                    // Values assigned before the failing line keep what they were given.
                    try
                    {
                        Hash = int.Parse(codice[0]);
                        CodCircoscrizione = codice[1];
                        if (Application.Current.Properties.ContainsKey("PASSWORD"))
                        {
                            Password = Application.Current.Properties["PASSWORD"].ToString();
                        }
                        else
                        {
                            Password = "<DEFAULT_PASSWORD>";
                        }

                        OrId = Application.Current.Properties["ORID"].ToString();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            
            
            // Registers HandleNotificationOpened so that tapping a push notification can route the
            // user to a tab and date.
            OneSignal.Current.StartInit(Settings.OneSignalAppId)
               .HandleNotificationOpened(HandleNotificationOpened)
               .EndInit();

            InitializeComponent();
            MainPage = new MainPage();
            // The load runs only when a code was restored. It is not awaited, so construction
            // finishes while loading continues.
            if (Hash != 0)
            {
                realmDataStore.LoadRealmAsync(true);
            }
            
            // Only acts while the data store reports a connection. It shows a blocking download
            // popup, reloads, then closes the popup; a failing pop is ignored.
            MessagingCenter.Subscribe<string>(this, "ReloadRealm", async item =>
            {
                if (realmDataStore.IsConnect)
                {
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(
                       new DownloadView("Caricamento dati...", false));
                    await realmDataStore.LoadRealmAsync(true);
                    try
                    {
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                     
                    }
                    catch (Exception ) { }
                }
            });

            MessagingCenter.Subscribe<string>(this, "OratoriRender", item =>
            {
                // The cast assumes MainPage is still a MainPage instance; otherwise mainPage is
                // null and the call throws.
                var mainPage = MainPage as MainPage;
                mainPage.RenderOratori();
            });

            MessagingCenter.Subscribe<string>(this, "OratoriRenderExit", item =>
            {
                var mainPage = MainPage as MainPage;
                mainPage.RenderOratoriExit();
            });
        }

        /// <summary>
        /// Both keys are read when TAB is present, so a payload with TAB but no DATA throws at the
        /// DATA lookup.
        /// </summary>
        private static async void HandleNotificationOpened(OSNotificationOpenedResult result)
        {  
            var additionalData = result.notification.payload.additionalData;

            if (additionalData.ContainsKey("TAB"))
            {
                String DateNotifySelect = additionalData["DATA"].ToString();
                String TabNotifySelect = additionalData["TAB"].ToString();
                
                await Task.Delay(TimeSpan.FromSeconds(1));
                // MainPage is cast to TabbedPage and then back to MainPage, so MainPage must
                // derive from TabbedPage. The tab and date go out as messages for subscribers,
                // then the program navigation page is made current.
                TabbedPage main = (TabbedPage)Application.Current.MainPage;
                MessagingCenter.Send<string>(TabNotifySelect, "SelectTabNotify");
                MessagingCenter.Send<string>(DateNotifySelect, "SelectDateNotify");
                main.CurrentPage = ((MainPage)main).navProgramma;              
            }
        }

        /// <summary>
        /// Returns true for any readable body other than "KO", including bodies of non-success
        /// status codes. It returns false only for "KO" or a thrown exception.
        /// </summary>
        public static async Task<bool> TalkNotificationService(Dictionary<string,string> dictionary, string url)
        {
            try
            {
                var httpContent = new FormUrlEncodedContent(dictionary);
                var response = await client.PostAsync(url, httpContent);
                var responseString = await response.Content.ReadAsStringAsync();
                return responseString != null && !responseString.Equals("KO");
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
                return false;
            }
        }

        /// <summary>
        /// On iOS the bytes and file name are handed to a "ViewPdf" subscriber. Elsewhere they are
        /// written to a cache file with that name, the caller's popup is closed, and the file is
        /// opened in an external viewer.
        /// </summary>
        public static async Task TalkPdfService(Dictionary<string, string> dictionary, string url, string name)
        {
            try
            {
                var httpContent = new FormUrlEncodedContent(dictionary);
                var response = await client.PostAsync(url, httpContent);
                var responseBytes = await response.Content.ReadAsByteArrayAsync();

                if (Device.RuntimePlatform == "iOS")
                {
                    MessagingCenter.Send<byte[], string>(responseBytes, "ViewPdf", name);
                    
                }
                else
                {

                    var localFilePath = Path.Combine(FileSystem.CacheDirectory, name);

                    File.WriteAllBytes(localFilePath, responseBytes);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                    await Launcher.OpenAsync(new OpenFileRequest()
                    {
                        File = new ReadOnlyFile(localFilePath)
                    });
                }

            }
            catch (Exception e)
            {
                Console.Write(e.Message);
                try
                {
                    // On a failure the caller's loading popup is closed too; with none open the
                    // pop fails and is ignored.
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                }
                catch (Exception) { }
            }
        }

        public static async Task TalkRealmApp()
        {
            try
            {
                var pair = new Dictionary<string, string>();
                // The server is told the platform as "IOS" or "ANDROID".
                pair.Add("tipo", Device.RuntimePlatform == "iOS" ? "IOS" : "ANDROID");

                var content = new FormUrlEncodedContent(pair);
                // Starts as an '@'-prefixed message so that check() treats it as an error if
                // nothing better is obtained.
                var responseString = "@Manutenzione in corso. Riprovare piu' tardi....";

                HttpResponseMessage response = null;
                // The backup URL is tried only when the primary request throws. A non-200 reply
                // from the primary does not trigger the backup.
                try
                {
                     response = await client.PostAsync(Settings.TALK_REALM_CONF_PROD, content);
                }
                catch (Exception)
                {
                    response = await client.PostAsync(Settings.TALK_REALM_CONF_PROD_BACKUP, content);
                }
                
                // A 200 body is cached under RESPONSE_STRING and saved. Any other status reuses
                // the last cached body, so the app keeps its last good configuration during an
                // outage.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    responseString = await response.Content.ReadAsStringAsync();
                    Application.Current.Properties["RESPONSE_STRING"] = responseString;
                    await Application.Current.SavePropertiesAsync();
                }
                else
                {
                    if (Application.Current.Properties.ContainsKey("RESPONSE_STRING"))
                    {
                        responseString = Application.Current.Properties["RESPONSE_STRING"].ToString();
                    }
                }

                check(responseString);
            }
            catch (Exception e)
            {
                // Reached when the backup request also throws or saving fails. It falls back to
                // the cached body or the default message, so check() always runs.
                Console.Write(e.Message);
                var responseString = "@Manutenzione in corso. Riprovare piu' tardi...";
                if (Application.Current.Properties.ContainsKey("RESPONSE_STRING"))
                {
                    responseString = Application.Current.Properties["RESPONSE_STRING"].ToString();
                }

                check(responseString);

            }
        }

        private static void check(string responseString)
        {

            // A leading '@' marks an error: the remaining text becomes MessaggioErrore and
            // IsVersioneDisponibile is set to false.
            if (responseString.StartsWith("@"))
            {
                MessaggioErrore = responseString.Replace("@", "");
                IsVersioneDisponibile = false;
            }
            else
            {
                MessaggioErrore = null;
                // Otherwise the body must be "name:number". For example, "talk:12" gives RealmApp
                // "talk" and VersioneMinima 12. With no colon, parts[1] throws; inside the fetch
                // methods' try block that throw is caught and retried against the cached body.
                // This branch does not change IsVersioneDisponibile.
                var parts = responseString.Split(':');
                RealmApp = parts[0];
                VersioneMinima = int.Parse(parts[1]);
            }
        }

        /// <summary>
        /// Mirrors TalkRealmApp against the test endpoints. It writes the same RESPONSE_STRING key,
        /// so a test response replaces a cached production one.
        /// </summary>
        public static async Task TalkRealmAppTest()
        {
            try
            {
                var pair = new Dictionary<string, string>();
                pair.Add("tipo", Device.RuntimePlatform == "iOS" ? "IOS" : "ANDROID");

                var content = new FormUrlEncodedContent(pair);

                HttpResponseMessage response = null;
                var responseString = "@Manutenzione in corso. Riprovare piu' tardi....";
                try
                {
                     response = await client.PostAsync(Settings.TALK_REALM_CONF_TEST, content);
                }
                catch (Exception)
                {
                    response = await client.PostAsync(Settings.TALK_REALM_CONF_TEST_BACKUP, content);
                }
                
                // Caching and fallback behave as in TalkRealmApp: a 200 body is cached, and other
                // statuses reuse the cached body.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    responseString = await response.Content.ReadAsStringAsync();
                    Application.Current.Properties["RESPONSE_STRING"] = responseString;
                    await Application.Current.SavePropertiesAsync();
                }
                else
                {
                    if (Application.Current.Properties.ContainsKey("RESPONSE_STRING"))
                    {
                        responseString = Application.Current.Properties["RESPONSE_STRING"].ToString();
                    }
                }


                check(responseString);
            }
            catch (Exception e)
            {
                // As in TalkRealmApp, any failure falls back to the cached body or the default '@'
                // message before parsing.
                Console.Write(e.Message);
                var responseString = "@Manutenzione in corso. Riprovare piu' tardi...";
                if (Application.Current.Properties.ContainsKey("RESPONSE_STRING"))
                {
                    responseString = Application.Current.Properties["RESPONSE_STRING"].ToString();
                }

                check(responseString);

            }
        }


    }
}
