/*
 * Drives the TALK chat app end to end against an in-process Server started on a free port, which
 * the app reaches because the environment's http_proxy points at it. The ChatServer fixture owns
 * the server, a log of its requests and a 640×480 JPEG that the platform's media picker returns
 * through TALK_MEDIA_FILE. Each test sets TALK_DATA to its own folder, calls Start to build the
 * app under a Host, then Register to fill the profile page the start opens. Other and Post act as
 * other clients, posting forms straight to the server without the proxy. Checks read the UI on its
 * thread through host.Run, other users as the server lists them, and the server log through Mark
 * and Requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using TALK;
using TALK.Helpers;
using TalkHost;
using TalkServer;
using Xamarin.Forms;
using Xunit;
using CheckBox = XLabs.Forms.Controls.CheckBox;
using ImageButton = XLabs.Forms.Controls.ImageButton;

namespace Talk.Tests
{
    // The chat's jobs, each from TALK.App's start on the host's stand-in, driven through the pages'
    // own elements. TALK reaches the local server through http_proxy; other users are other clients
    // of the same server. Each test has its own data folder, and so its own server data.
    [Collection("Forms")]
    public class ChatJobTests : IClassFixture<ChatJobTests.ChatServer>, IDisposable
    {
        /// <summary>
        /// xUnit creates this once for the class and disposes it after the last test.
        /// </summary>
        public sealed class ChatServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, read back as Server.Port.
            /// </summary>
            public readonly Server Server = Server.Start(0);
            /// <summary>
            /// The server writes its request lines here; Requests and Mark lock it while reading.
            /// </summary>
            public readonly StringWriter Log = new StringWriter();
            public readonly string Photo = Path.Combine(Path.GetTempPath(), "talk-photo-" + Guid.NewGuid().ToString("N") + ".jpg");

            public ChatServer()
            {
                Server.Log = Log;
                // The app's requests go through this proxy to the local server, so the hosts it
                // names need not exist.
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Server.Port);
                Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
                // The proxy as the environment now says, even if an earlier test had it read.
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                // The position the app reports; OnlineStateAndPositionReachTheOthers checks it as
                // the "la" and "lo" attributes.
                Environment.SetEnvironmentVariable("TALK_POSITION", "48.85,2.35");
                // A blank 640 by 480 JPEG; uploads of it come back 300 wide, as the Width checks
                // show.
                using (var bitmap = new Bitmap(640, 480))
                    bitmap.Save(Photo, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

            public void Dispose()
            {
                // Stops the server and puts the proxy back as the environment now says, so later
                // tests are not routed to a stopped port.
                Server.Stop();
                Environment.SetEnvironmentVariable("http_proxy", null);
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                File.Delete(Photo);
            }
        }

        /// <summary>
        /// Reads the app's own string resources, so alerts and picker items are matched in the
        /// language the app shows.
        /// </summary>
        static readonly ResourceManager texts = new ResourceManager("TALK.Resx.AppResources", typeof(App).Assembly);
        readonly ChatServer server;
        /// <summary>
        /// A new folder per test instance, so per test.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "talk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null until Start, which is why Dispose uses ?.
        /// </summary>
        Host host;

        public ChatJobTests(ChatServer server)
        {
            this.server = server;
            // Set before Start so the app, and the server's data with it, use this test's folder.
            Environment.SetEnvironmentVariable("TALK_DATA", folder);
            // Reset for every test because PickPng switches it to a PNG.
            Environment.SetEnvironmentVariable("TALK_MEDIA_FILE", server.Photo);
        }

        public void Dispose()
        {
            host?.Stop();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        // ---- Helpers ----

        /// <summary>Starts the app on the test's data folder (which the server's data follows too).</summary>
        void Start(Action<TALK.App> beforeStart = null)
        {
            // The factory registers the platform and builds the app, then runs beforeStart before
            // returning, so handlers can be hooked on before the host starts it.
            host = Host.Start(() =>
            {
                ChatPlatform.Register();
                var app = new TALK.App();
                beforeStart?.Invoke(app);
                return app;
            }, folder);
        }

        /// <summary>
        /// The top page is the last modal page, or the main page when nothing is pushed.
        /// </summary>
        Page Top() => host.Run(() => host.App.NavigationProxy.ModalStack.LastOrDefault() ?? host.App.MainPage);

        TALK.MainPage Main => (TALK.MainPage)host.App.MainPage;

        /// <summary>
        /// The profile view model from the app's resources; its isLoading is what tests wait on for
        /// the end of an OK.
        /// </summary>
        profileViewModel Profile => (profileViewModel)host.App.Resources["ProfileVM"];

        /// <summary>
        /// Every element under e, depth first through logical children, e itself first.
        /// </summary>
        static IEnumerable<Element> Tree(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

        /// <summary>
        /// The first element of type T in tree order; the text filter only ever matches a Button,
        /// and First throws when nothing matches.
        /// </summary>
        static T Find<T>(Element root, string text = null) where T : Element =>
            Tree(root).OfType<T>().First(v => text == null || (v as Button)?.Text == text);

        /// <summary>
        /// Sends the tap to the view's first gesture recognizer, which must be a tap recognizer.
        /// </summary>
        static void Tap(View view) => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view);

        /// <summary>
        /// A copy of the list's items taken on the UI thread.
        /// </summary>
        List<T> Items<T>(ListView list) => host.Run(() => list.ItemsSource.Cast<T>().ToList());

        /// <summary>
        /// The item's index in ItemsSource picks the matching templated cell.
        /// </summary>
        View CellView(ListView list, object item) =>
            host.Run(() => ((ViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[Items<object>(list).IndexOf(item)]).View);

        void Fill(ProfileP page, string nick, string age) => host.Run(() =>
        {
            page.FindByName<Entry>("PseudoTxt").Text = nick;
            page.FindByName<Entry>("BirthTxt").Text = age;
        });

        /// <summary>
        /// The page's OK button, found by its text.
        /// </summary>
        void Ok(Page page) => host.Run(() => Find<Button>(page, "OK").SendClicked());

        /// <summary>A new user registers on the page the start opens.</summary>
        void Register(string nick)
        {
            var page = (ProfileP)Top();
            Fill(page, nick, "25");
            Ok(page);
            // Settings.id stays empty until the server has accepted the registration.
            host.WaitFor(() => Top() is TALK.MainPage && Settings.id != "");
        }

        /// <summary>
        /// The key is looked up in the app's resources, then matched in the host's output.
        /// </summary>
        void WaitForAlert(string key) => host.WaitFor(() => host.Output.Contains(texts.GetString(key)));

        /// <summary>Runs action with the server out of reach (its proxy a closed port), as with no line.</summary>
        void Offline(Action action)
        {
            // Port 9 is taken to be closed, so the app's requests fail; finally restores the
            // server's port even when action throws.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:9");
            try { action(); }
            finally { Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Server.Port); }
        }

        /// <summary>The photo the user picks is now a PNG, whose size no JPEG header gives.</summary>
        void PickPng()
        {
            // Made in the test folder, so Dispose removes it.
            string png = Path.Combine(folder, "photo.png");
            using (var bitmap = new Bitmap(640, 480))
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // From now on the media picker returns this PNG.
            Environment.SetEnvironmentVariable("TALK_MEDIA_FILE", png);
        }

        /// <summary>
        /// Fields come in name and value pairs, so fields[i] is a name and fields[i + 1] its value;
        /// an odd count throws on the last index.
        /// </summary>
        string Post(string path, params string[] fields)
        {
            var form = new NameValueCollection();
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(fields[i], fields[i + 1]);
            // Proxy null sends the request straight to the local server.
            using (var client = new WebClient { Proxy = null })
                return Encoding.UTF8.GetString(client.UploadValues("http://127.0.0.1:" + server.Server.Port + "/Talk/" + path, form));
        }

        /// <summary>Another user, registered (and online) from another client; its id.</summary>
        string Other(string nick, string sex = "m", string age = "30", string country = "fr-fr", bool online = true)
        {
            // Pseudo_Insert.php returns the new user's id; "uid" is "t" plus the nickname, the
            // value later posted as "se".
            string id = Post("Pseudo_Insert.php", "p", nick, "d", "", "a", age, "pi", "", "s", sex, "c", country, "uid", "t" + nick);
            // Online.php with "o" set to 1 marks the user online; offline users are only
            // registered.
            if (online)
                Post("Online.php", "o", "1", "i", id);
            return id;
        }

        /// <summary>The user as other clients see it in the online list.</summary>
        XElement User(string nick) =>
            XDocument.Parse(Post("onlineGet3.php", "us", nick)).Root.Elements().Single(u => (string)u.Attribute("p") == nick);

        /// <summary>
        /// Polls every 50 ms, at most 200 times, about 10 seconds, then fails with "condition not
        /// met".
        /// </summary>
        static void Until(Func<bool> condition)
        {
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 200, "condition not met");
                Thread.Sleep(50);
            }
        }

        /// <summary>The width of the picture the app uploaded, fetched at its address as the app would.</summary>
        static int Width(string address)
        {
            // This WebClient keeps the default proxy taken from the environment, so the picture's
            // address reaches the local server as the app's would.
            using (var client = new WebClient())
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(client.DownloadData(address))))
                return image.Width;
        }

        /// <summary>The server's lines for the requests to path since mark.</summary>
        List<string> Requests(string path, int mark)
        {
            // Only the text logged after mark counts; the lock keeps the server from writing while
            // it is read.
            lock (server.Log)
                return server.Log.ToString().Substring(mark).Split('\n').Where(line => line.Contains("/Talk/" + path)).ToList();
        }

        /// <summary>
        /// The current length of the log, used as the start for a later Requests.
        /// </summary>
        int Mark()
        {
            lock (server.Log)
                return server.Log.ToString().Length;
        }

        // ---- Jobs ----

        [Fact]
        public void RegisterAProfileWithAPhoto()
        {
            // No other user is registered first, so the start opens the profile page.
            Start();
            var page = (ProfileP)Top();
            Fill(page, "alice", "25");
            host.Run(() =>
            {
                page.FindByName<Entry>("descBox").Text = "hello";
                // On the profile page index 0 is the sex stored as "f".
                page.FindByName<Picker>("sexPicker").SelectedIndex = 0;
                var country = page.FindByName<Picker>("countryPicker");
                // The country is picked by its shown name; the resource "it_it" becomes "it-it" on
                // the server.
                country.SelectedIndex = country.Items.IndexOf(texts.GetString("it_it"));
                // Tapping the picture picks TALK_MEDIA_FILE.
                Tap(page.FindByName<Xamarin.Forms.Image>("pPic"));
            });
            // The picture is loaded once its source is a stream.
            host.WaitFor(() => page.FindByName<Xamarin.Forms.Image>("pPic").Source is StreamImageSource);
            Ok(page);
            host.WaitFor(() => Top() is TALK.MainPage);

            XElement user = User("alice");
            // The server's attributes s, a, c and d hold sex, age, country and description.
            Assert.Equal(new[] { "f", "25", "it-it", "hello" }, new[] { "s", "a", "c", "d" }.Select(a => (string)user.Attribute(a)));
            Assert.StartsWith("http://www.talkprofiles.example/Talk/ppic/", (string)user.Attribute("pi"));
            // The 640 wide JPEG comes back 300 wide from its uploaded address.
            Assert.Equal(300, Width((string)user.Attribute("pi")));
            // The id the server lists is the one the app kept.
            Assert.Equal((string)user.Attribute("i"), Settings.id);
            // The welcome text ends with the nickname.
            Assert.EndsWith(" alice", host.Run(() => Main.FindByName<Label>("welcomeTxt").Text));
        }

        [Fact]
        public void MistakesAreRefused()
        {
            // Registered first so that nickname is already taken.
            Other("bob");
            Start();
            var page = (ProfileP)Top();
            // One answer for each of the three alerts raised below.
            host.Answer("OK", "OK", "OK");
            // A nickname with a space is refused with "nickLabel4".
            Fill(page, "al ice", "25");
            Ok(page);
            WaitForAlert("nickLabel4");
            // Age 12 is refused with "nickLabel6".
            Fill(page, "alice", "12");
            Ok(page);
            WaitForAlert("nickLabel6");
            // A taken nickname: the server refuses it; the page closes and the start opens it again.
            Fill(page, "bob", "25");
            Ok(page);
            WaitForAlert("ppris");
            // The start opens a new profile page, a different instance from the one that closed.
            host.WaitFor(() => Top() is ProfileP again && again != page);
            // Still not registered.
            Assert.Equal("", Settings.id);
            // Offline, OK leaves the page open for another try.
            page = (ProfileP)Top();
            Fill(page, "alice", "25");
            Offline(() =>
            {
                Ok(page);
                // isLoading turns false when the failed OK has ended.
                host.WaitFor(() => !Profile.isLoading);
            });
            // The same page is still on top, ready for another try.
            Assert.Same(page, Top());

            Register("alice");
            // Marked before sending, so only requests from this point count.
            int mark = Mark();
            var entry = host.Run(() => Find<Entry>(Main));
            // An empty message first, then "after"; only one insert request may reach the server.
            host.Run(() =>
            {
                entry.Text = "";
                entry.SendCompleted();
                entry.Text = "after";
                entry.SendCompleted();
            });
            host.WaitFor(() => Items<message>(Main.FindByName<ListView>("messagesList")).Any(m => m.msg == "after"));
            // Waits for the insert of "after" from this user, then checks it is the only one, so
            // the empty text was never sent.
            Until(() => Requests("chatGlobalInsert.php", mark).Any(line => line.EndsWith("from alice")));
            Assert.Single(Requests("chatGlobalInsert.php", mark));
        }

        [Fact]
        public void UpdateTheProfile()
        {
            Start();
            Register("alice");
            // Tapping the welcome label opens the profile page for editing.
            host.Run(() => Tap(Main.FindByName<Label>("welcomeTxt")));
            host.WaitFor(() => Top() is ProfileP);
            var page = (ProfileP)Top();
            Fill(page, "alicia", "26");
            host.Run(() => page.FindByName<Entry>("descBox").Text = "new");
            Ok(page);
            host.WaitFor(() => Top() is TALK.MainPage && Main.FindByName<Label>("welcomeTxt").Text.EndsWith(" alicia"));

            XElement user = User("alicia");
            Assert.Equal(new[] { "26", "new" }, new[] { "a", "d" }.Select(a => (string)user.Attribute(a)));
            // The app's own settings hold the new values too.
            Assert.Equal(new[] { "alicia", "26", "new" }, new[] { Settings.pseudo, Settings.age, Settings.desc });

            // Offline, OK leaves the page open; a PNG photo whose upload failed goes with the next OK.
            host.Run(() => Tap(Main.FindByName<Label>("welcomeTxt")));
            host.WaitFor(() => Top() is ProfileP);
            page = (ProfileP)Top();
            // The PNG is picked before going offline.
            PickPng();
            Offline(() =>
            {
                Ok(page);
                host.WaitFor(() => !Profile.isLoading);
                // The photo is picked again while offline, and this OK also fails.
                host.Run(() => Tap(page.FindByName<Xamarin.Forms.Image>("pPic")));
                host.WaitFor(() => page.FindByName<Xamarin.Forms.Image>("pPic").Source is StreamImageSource);
                Ok(page);
                host.WaitFor(() => !Profile.isLoading);
            });
            // Back online, the next OK uploads the PNG, which comes back 300 wide.
            Ok(page);
            host.WaitFor(() => Top() is TALK.MainPage);
            Assert.Equal(300, Width((string)User("alicia").Attribute("pi")));
        }

        [Fact]
        public void SecurityCheckKoHidesThePage()
        {
            Start();
            Register("alice");
            // Stopped so Settings can be changed between two runs.
            host.Stop();
            // A secure value the check is expected to refuse.
            Settings.secure = "copied";
            Start();
            // Given for the security alert.
            host.Answer("OK");
            WaitForAlert("secureInfo");
            // The main grid is hidden after the failed check.
            Assert.False(host.Run(() => Main.FindByName<Grid>("MainGrid").IsVisible));
        }

        [Fact]
        public void GlobalChatSendsTextLinkEmoticonAndPhoto()
        {
            Start();
            Register("alice");
            var list = Main.FindByName<ListView>("messagesList");
            host.Run(() =>
            {
                var entry = Find<Entry>(Main);
                // A text that holds a link.
                entry.Text = "look http://example.org/a";
                entry.SendCompleted();
            });
            // The message shows with the sender's nickname once the server has it.
            host.WaitFor(() => Items<message>(list).Any(m => m.msg == "look http://example.org/a" && m.pseudo == "alice"));
            var text = Items<message>(list).First(m => m.isText);
            // Tapping the message's label opens the link; the host writes "open: " with the
            // address.
            host.Run(() => Tap(Find<myLabel>(CellView(list, text))));
            host.WaitFor(() => host.Output.Contains("open: http://example.org/a"));

            var panel = Main.FindByName<FlexLayout>("emoPanel");
            // ":-)" opens the emoticon panel.
            host.Run(() => Find<Button>(Main, ":-)").SendClicked());
            // The panel's fourth button (index 3) sends "emo/3.gif" and closes the panel.
            host.Run(() => ((Button)panel.Children[3]).SendClicked());
            host.WaitFor(() => Items<message>(list).Any(m => m.isEmo && m.pic.EndsWith("/Talk/emo/3.gif")) && !panel.IsVisible);

            // Photo sends the picked JPEG, listed as a picture message.
            host.Run(() => Find<Button>(Main, "Photo").SendClicked());
            host.WaitFor(() => Items<message>(list).Any(m => m.isPic));
            Assert.Equal(300, Width(Items<message>(list).First(m => m.isPic).pic));
            PickPng();
            // The second photo is the PNG; two picture messages in all.
            host.Run(() => Find<Button>(Main, "Photo").SendClicked());
            host.WaitFor(() => Items<message>(list).Count(m => m.isPic) == 2);

            // Offline, a message that cannot be sent says so.
            host.Answer("OK");
            Offline(() =>
            {
                host.Run(() => Find<Entry>(Main).Text = "lost");
                host.Run(() => Find<Entry>(Main).SendCompleted());
                WaitForAlert("sendError");
            });
        }

        [Fact]
        public void GlobalChatShowsTheMessagesOfOthers()
        {
            Start();
            Register("alice");
            Other("bob");
            // A global message from the other user; "se" is that user's "uid", "t" plus the
            // nickname.
            Post("chatGlobalInsert.php", "p", "bob", "m", "salut", "pi", "", "wa", "", "se", "tbob");
            host.WaitFor(() => Items<message>(Main.FindByName<ListView>("messagesList")).Any(m => m.pseudo == "bob" && m.msg == "salut"));
        }

        [Fact]
        public void OnlineListFiltersAndPages()
        {
            // Each user fails one filter: "bob" sex, "cat" age, "dan" country, "zoe" nickname,
            // "eve" online only; "amy" passes all.
            Other("amy", "f", "70", "it-it");
            Other("bob", "m", "70", "it-it");
            Other("cat", "f", "30", "it-it");
            Other("dan", "f", "70", "fr-fr");
            Other("eve", "f", "70", "it-it", online: false);
            Other("zoe", "f", "70", "it-it");
            Start();
            Register("alice");
            var list = Main.FindByName<ListView>("onlineList");
            Func<string> names = () => string.Join(" ", Items<profile>(list).Select(p => p.pseudo).OrderBy(p => p));
            // Before filtering all six are listed, the offline one included.
            host.WaitFor(() => names() == "amy bob cat dan eve zoe");
            // Each user but amy fails one filter: sex, age band, country, nickname, online only.
            host.Run(() =>
            {
                // The sex filter that "bob" fails.
                Main.FindByName<Picker>("sexPicker").SelectedIndex = 1;
                // The age band that "cat", at 30, falls outside.
                Main.FindByName<Picker>("agePicker").SelectedIndex = 5;
                var country = Main.FindByName<Picker>("countryPicker");
                country.SelectedIndex = country.Items.IndexOf(texts.GetString("it_it"));
                var search = Main.FindByName<SearchBar>("search1");
                search.Text = "am";
                // The search runs when its button is pressed, not as the text changes.
                search.OnSearchButtonPressed();
                // Online only leaves out "eve", registered offline.
                Main.FindByName<CheckBox>("onLineCheck").Checked = true;
            });
            host.WaitFor(() => names() == "amy");

            // Paging: 50 at a time; the last one appearing asks for 50 more.
            for (int i = 0; i < 51; i++)
                Other("pg" + i, online: false);
            host.Run(() =>
            {
                // All filters back to index 0, so only the search "pg" applies.
                Main.FindByName<Picker>("sexPicker").SelectedIndex = 0;
                Main.FindByName<Picker>("agePicker").SelectedIndex = 0;
                Main.FindByName<Picker>("countryPicker").SelectedIndex = 0;
                Main.FindByName<CheckBox>("onLineCheck").Checked = false;
                Main.FindByName<SearchBar>("search1").Text = "pg";
                Main.FindByName<SearchBar>("search1").OnSearchButtonPressed();
            });
            // The first page holds 50 users.
            host.WaitFor(() => Items<profile>(list).Count == 50 && Items<profile>(list).All(p => p.pseudo.StartsWith("pg")));
            // The 50th cell (index 49) is the last on the page; its appearing asks for the next
            // 50.
            host.Run(() => ((IListViewController)list).SendCellAppearing(((ITemplatedItemsView<Cell>)list).TemplatedItems[49]));
            // The next page adds the one remaining user.
            host.WaitFor(() => Items<profile>(list).Count == 51);
        }

        [Fact]
        public void PrivateConversationFromTheOnlineList()
        {
            string bob = Other("bob");
            Start();
            Register("alice");
            var online = Main.FindByName<ListView>("onlineList");
            host.WaitFor(() => Items<profile>(online).Any(p => p.pseudo == "bob"));
            // Selecting the user in the online list opens a private conversation.
            host.Run(() => online.SelectedItem = Items<profile>(online).First(p => p.pseudo == "bob"));
            host.WaitFor(() => Top() is privateConv2);
            var page = (privateConv2)Top();
            var list = Find<ListView>(page);
            // The page's description panel is bound to the other user's profile.
            Assert.Equal("bob", host.Run(() => ((profile)page.FindByName<StackLayout>("descPanel").BindingContext).pseudo));

            // Opens the emoticon panel before the text is sent.
            host.Run(() => Find<Button>(page, ":-)").SendClicked());
            host.Run(() =>
            {
                var entry = Find<Entry>(page);
                entry.Text = "hi bob";
                entry.SendCompleted();
                // Chosen while the text is still on its way: it is sent after it.
                ((Button)page.FindByName<FlexLayout>("emoPanel").Children[5]).SendClicked();
            });
            // Own messages have from equal to Settings.id.
            host.WaitFor(() => Items<message>(list).Any(m => m.msg == "hi bob" && m.from == Settings.id));
            // The sixth button (index 5) sends "emo/5.gif".
            host.WaitFor(() => Items<message>(list).Any(m => m.isEmo && m.pic.EndsWith("/Talk/emo/5.gif")));
            host.Run(() => Find<Button>(page, "Photo").SendClicked());
            host.WaitFor(() => Items<message>(list).Any(m => m.isPic));
            Assert.Equal(300, Width(Items<message>(list).First(m => m.isPic).pic));
            PickPng();
            host.Run(() => Find<Button>(page, "Photo").SendClicked());
            host.WaitFor(() => Items<message>(list).Count(m => m.isPic) == 2);

            // A private message from the other user: "f" is its id, "t" this user's.
            Post("chatPrivateInsert.php", "f", bob, "t", Settings.id, "m", "hello alice", "pi", "", "wa", "");
            // It shows in the open conversation with from equal to the other user's id.
            host.WaitFor(() => Items<message>(list).Any(m => m.msg == "hello alice" && m.from == bob));

            // Offline, a message that cannot be sent says so.
            host.Answer("OK");
            Offline(() =>
            {
                host.Run(() => Find<Entry>(page).Text = "lost");
                host.Run(() => Find<Entry>(page).SendCompleted());
                WaitForAlert("sendError");
            });
        }

        [Fact]
        public void ConversationListFiltersOpensAndDeletes()
        {
            string bob = Other("bob"), cat = Other("cat");
            Start();
            Register("alice");
            // Both users write one message each to this user.
            Post("chatPrivateInsert.php", "f", bob, "t", Settings.id, "m", "one", "pi", "", "wa", "");
            Post("chatPrivateInsert.php", "f", cat, "t", Settings.id, "m", "two", "pi", "", "wa", "");
            var list = Main.FindByName<ListView>("listConv");
            // Each name is the nickname with its unread count appended, such as "bob1".
            Func<string> names = () => string.Join(" ", Items<profile>(list).Select(p => p.pseudo + p.unread).OrderBy(p => p));
            host.WaitFor(() => names() == "bob1 cat1");

            // Reading cat's messages leaves only bob's conversation unread.
            host.Run(() => list.SelectedItem = Items<profile>(list).First(p => p.pseudo == "cat"));
            // Opening a conversation shows its message, which marks it read.
            host.WaitFor(() => Top() is privateConv2 page && Items<message>(Find<ListView>(page)).Any(m => m.msg == "two"));
            // Closing the conversation returns to the list.
            host.Run(() => host.App.MainPage.Navigation.PopModalAsync());
            // The count for the read conversation drops to 0.
            host.WaitFor(() => names() == "bob1 cat0");
            // readCheck leaves out read conversations.
            host.Run(() => Main.FindByName<CheckBox>("readCheck").Checked = true);
            host.WaitFor(() => names() == "bob1");
            // Turned off again so the deleted conversation is the only one that goes away.
            host.Run(() => Main.FindByName<CheckBox>("readCheck").Checked = false);

            // Answers the delete question with the app's "yes" text.
            host.Answer(texts.GetString("yesLabel"));
            // The delete button is the ImageButton in that user's row.
            host.Run(() => Find<ImageButton>(CellView(list, Items<profile>(list).First(p => p.pseudo == "bob"))).SendClicked());
            WaitForAlert("deleteConvLabel");
            // Only the other conversation remains.
            host.WaitFor(() => names() == "cat0");
        }

        [Fact]
        public void NewMessagesScrollToTheConversations()
        {
            Start();
            Register("alice");
            // Stopped so the message arrives while the app is not running.
            host.Stop();
            Post("chatPrivateInsert.php", "f", Other("bob"), "t", Settings.id, "m", "psst", "pi", "", "wa", "");
            Element target = null;
            // The handler is hooked on before the start, so the first scroll request is not
            // missed.
            Start(app =>
            {
                var page = (TALK.MainPage)app.MainPage;
                ((IScrollViewController)page.FindByName<ScrollView>("mainScroll")).ScrollToRequested += (sender, e) => target = e.Element;
            });
            host.WaitFor(() => target != null);
            // The scroll goes to the new-messages element.
            Assert.Same(Main.FindByName<StackLayout>("NewMessageElement"), target);
        }

        [Fact]
        public void OnlineStateAndPositionReachTheOthers()
        {
            Start();
            Register("alice");
            // "co" is 1 once the server has the user online.
            Until(() => (string)User("alice").Attribute("co") == "1");
            // The position the server has is the one from TALK_POSITION.
            Assert.Equal(new[] { "48.85", "2.35" }, new[] { "la", "lo" }.Select(a => (string)User("alice").Attribute(a)));
            // A page over the chat (here the profile) counts as away.
            host.Run(() => Tap(Main.FindByName<Label>("welcomeTxt")));
            // With the profile page on top the user shows as away, "co" 0.
            Until(() => (string)User("alice").Attribute("co") == "0");
            // Closing it brings the user back online.
            host.Run(() => host.App.MainPage.Navigation.PopModalAsync());
            Until(() => (string)User("alice").Attribute("co") == "1");
        }

        [Fact]
        public void TappingAVoiceMessagePlaysIt()
        {
            Start();
            Register("alice");
            Other("bob");
            // A global message with no text and a voice address in "wa".
            Post("chatGlobalInsert.php", "p", "bob", "m", "", "pi", "", "wa", "http://www.chat-service.example/Talk/wav/b.wav", "se", "tbob");
            var list = Main.FindByName<ListView>("messagesList");
            host.WaitFor(() => Items<message>(list).Any(m => m.isWav));
            Assert.Contains("Audio: would play http://www.chat-service.example/Talk/wav/b.wav",
                TalkSession.ConsoleOutput(() => host.Run(() => list.SelectedItem = Items<message>(list).First(m => m.isWav))));
        }

        [Fact]
        public void TappingAGlobalMessageSearchesItsAuthor()
        {
            Other("bob");
            Other("cat");
            Start();
            Register("alice");
            Post("chatGlobalInsert.php", "p", "bob", "m", "salut", "pi", "", "wa", "", "se", "tbob");
            var list = Main.FindByName<ListView>("messagesList");
            var online = Main.FindByName<ListView>("onlineList");
            // Waits for the message and for both other users to be listed.
            host.WaitFor(() => Items<message>(list).Any(m => m.pseudo == "bob") && Items<profile>(online).Count == 2);
            host.Run(() => list.SelectedItem = Items<message>(list).First(m => m.pseudo == "bob"));
            // Selecting a global message puts its author's nickname into the search bar.
            Assert.Equal("bob", host.Run(() => Main.FindByName<SearchBar>("search1").Text));
            // The online list is then filtered down to that author.
            host.WaitFor(() => Items<profile>(online).Select(p => p.pseudo).SequenceEqual(new[] { "bob" }));
        }

        [Fact]
        public void PaysOpensTheCountryChooserAndBackReturnsToTheChat()
        {
            Start();
            Register("alice");
            // Pays opens the country chooser.
            host.Run(() => Find<Button>(Main, "Pays").SendClicked());
            host.WaitFor(() => Top() is CountryChooser);
            // The back button closes it and returns to the chat.
            host.Run(() => Top().SendBackButtonPressed());
            host.WaitFor(() => Top() is TALK.MainPage);
        }
    }
}
