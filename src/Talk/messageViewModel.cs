/*
 * Fetches chat data from a web server and keeps four bindable collections in step with it: global
 * messages, the messages of one private conversation, the list of private conversations, and the
 * online or filtered users. Each public method posts a form with HttpClient, reads the XML reply
 * with XmlReader, and turns every element that carries the expected key attribute into a message
 * or profile. Results are merged into the existing collections and deduplicated through the Equals
 * of message or profile, not swapped in wholesale. Loading flags stop each fetch from re-entering
 * and let views show progress, and every collection change is echoed as PropertyChanged for its
 * property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Xml;
using System.IO;

namespace TALK
{
    public class messageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every instance shares one value; GetPrivateConv sends it as the limit field,
        /// starting at 100.
        /// </summary>
        public static int limitConv = 100;

        private ObservableCollection<profile> _onlines;
        public ObservableCollection<profile> onlines
        {
            get { return _onlines; }
            set { _onlines = value; RaisePropertyChanged("onlines"); }
        }
        /// <summary>
        /// Creates all four collections up front so bindings and the fetch methods never meet a
        /// null collection, then wires their change events.
        /// </summary>
        public messageViewModel()
        {
            _onlines = new ObservableCollection<profile>();
            _messages = new ObservableCollection<message>();
            _messagesp = new ObservableCollection<message>();
            _messagespl = new ObservableCollection<profile>();

            // Forwarding CollectionChanged as PropertyChanged lets views bound to the property
            // itself refresh on every add, insert or remove. The handlers are attached to these
            // three instances only.
            _messages.CollectionChanged += _messages_CollectionChanged;
            _messagesp.CollectionChanged += _messagesp_CollectionChanged;
            _messagespl.CollectionChanged += _messagespl_CollectionChanged;

        }

        void _messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("messages");
        }
        void _messagesp_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("messagesp");
        }
        void _messagespl_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("messagespl");
        }
        /// <summary>
        /// Set by GetMessages for the whole request; while it is true, further calls to GetMessages
        /// return at once.
        /// </summary>
        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; RaisePropertyChanged("isLoading"); }
        }


        /// <summary>
        /// Shared by GetPrivateConv and GetMessagesPrivate, so while either one is in flight a call
        /// to the other is dropped as well.
        /// </summary>
        private bool _isLoadingP;
        public bool isLoadingP
        {
            get { return _isLoadingP; }
            set { _isLoadingP = value; RaisePropertyChanged("isLoadingP"); }
        }

        /// <summary>
        /// Guards GetMessagesPrivateList, which writes the backing field directly, so that method
        /// raises no PropertyChanged for it.
        /// </summary>
        private bool _isLoadingPm;
        public bool isLoadingPm
        {
            get { return _isLoadingPm; }
            set { _isLoadingPm = value; RaisePropertyChanged("isLoadingPm"); }
        }

        private bool _isSendingPriv;
        public bool isSendingPriv
        {
            get { return _isSendingPriv; }
            set { _isSendingPriv = value; RaisePropertyChanged("isSendingPriv"); }
        }

        private bool _isSending;
        public bool isSending
        {
            get { return _isSending; }
            set { _isSending = value; RaisePropertyChanged("isSending"); }
        }


        /// <summary>
        /// Conversation list filled by GetMessagesPrivateList; membership tests use profile
        /// equality, which compares id, unread and con.
        /// </summary>
        private ObservableCollection<profile> _messagespl;
        public ObservableCollection<profile> messagespl
        {
            get { return _messagespl; }
            set { _messagespl = value; RaisePropertyChanged("messagespl"); }
        }
        /// <summary>
        /// Global chat filled by GetMessages; membership tests use message equality by id.
        /// </summary>
        private ObservableCollection<message> _messages;
        public ObservableCollection<message> messages
        {
            get { return _messages; }
            set { _messages = value; RaisePropertyChanged("messages"); }
        }
        /// <summary>
        /// Messages of one private conversation, filled by GetMessagesPrivate and matched by id.
        /// </summary>
        private ObservableCollection<message> _messagesp;
        public ObservableCollection<message> messagesp
        {
            get { return _messagesp; }
            set { _messagesp = value; RaisePropertyChanged("messagesp"); }
        }

        /// <summary>
        /// Posts the given ids to the read-marking endpoint and ignores the reply body. Being async
        /// void, it cannot be awaited by callers, and any exception is swallowed by the empty
        /// catch.
        /// </summary>
        public async void markRead(string ids)
        {
            try
            {
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");
                // uid is a fresh GUID on every call, so no two requests carry the same form body;
                // every other request in this class adds it the same way.
                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("id", ids),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });
                HttpResponseMessage response = await client.PostAsync("markRead.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var serverRes = response.Content.ReadAsStringAsync().Result;
                }
                else
                {

                }

            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Fetches the private conversation list for ido and merges it into messagespl; listP is
        /// sent as the l field. Any exception, such as a non-numeric id in the ordering test, ends
        /// the parse silently, and profiles added before it stay in the list.
        /// </summary>
        public async void GetMessagesPrivateList(string ido, string listP)
        {
            // The check and the set have no await between them, so on a single UI thread a second
            // call made while the post is awaited returns here.
            if (_isLoadingPm) return;
            try
            {
                _isLoadingPm = true;

                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("id", ido),
                    new KeyValuePair<string, string>("l", listP),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });

                using HttpResponseMessage response = await client.PostAsync("privateGet.php", values);
                // A non-success status leaves messagespl untouched.
                if (response.IsSuccessStatusCode)
                {
                    var xmlResult = response.Content.ReadAsStringAsync().Result;

                    // The buffered body is read as a stream and parsed node by node; the element
                    // layout is not validated, only attributes are looked up.
                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            // Every element is inspected, whatever its name or depth; GetAttribute
                            // returns null for an attribute the element lacks.
                            case XmlNodeType.Element: // The node is an element.

                                string pseudo = reader.GetAttribute("p");
                                string sex = reader.GetAttribute("s");
                                string unread = reader.GetAttribute("c");
                                string pic = reader.GetAttribute("pi");
                                string id = reader.GetAttribute("i");


                                // Only elements with a non-empty p attribute become profiles; all
                                // others are passed over.
                                if (!string.IsNullOrEmpty(pseudo))
                                {
                                    var prof = new profile();
                                    prof.pseudo = pseudo;
                                    prof.sexe = sex;
                                    prof.id = id;
                                    prof.unread = unread;
                                    prof.picture = pic;

                                    // Contains goes through profile's IEquatable implementation,
                                    // so an entry counts as present only if id, unread and con all
                                    // match; a changed unread count makes the incoming profile
                                    // look new.
                                    if (!messagespl.Contains(prof))
                                    {
                                        if (messagespl.Count == 0)
                                        {
                                            messagespl.Add(prof);

                                        }
                                        else
                                        {
                                            // Order is decided against the last entry's numeric id
                                            // alone: if the list ends with id 30, an incoming 55
                                            // goes to index 0 and an incoming 20 is appended.
                                            // Convert.ToInt32 turns a null id into 0 and throws on
                                            // non-numeric text.
                                            if (Convert.ToInt32(messagespl[messagespl.Count - 1].id) < Convert.ToInt32(prof.id))
                                            {
                                                messagespl.Insert(0, prof);
                                            }
                                            else
                                            {
                                                messagespl.Add(prof);
                                            }

                                        }
                                    }
                                    else
                                    {
                                        // IndexOf uses the same three-field equality as Contains
                                        // to find the stored instance, whose unread is then
                                        // assigned from the incoming profile.
                                        messagespl[messagespl.IndexOf(prof)].unread = prof.unread;
                                    }
                                }
                                break;
                        }

                    }

                }
                else
                {

                }
            }
            catch (Exception)
            {

            }
            finally
            {

                // Runs after success, a failed status or a swallowed exception alike, so the guard
                // is released on every exit path.
                _isLoadingPm = false;
            }
        }

        /// <summary>
        /// Fetches the global chat and merges new messages into messages by the last-entry ordering
        /// rule; the form carries only uid.
        /// </summary>
        public async void GetMessages()
        {
            // Same reentry guard as in GetMessagesPrivateList, but through the notifying isLoading
            // property so bound views see the loading state.
            if (isLoading ) return;

            try
            {
                isLoading = true;
                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });

                using HttpResponseMessage response = await client.PostAsync("chatGlobalGet.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var xmlResult = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string pseudo = reader.GetAttribute("p");
                                string text = reader.GetAttribute("m");
                                string pic = reader.GetAttribute("pi");
                                string date = reader.GetAttribute("t");
                                string id = reader.GetAttribute("i");
                                string wav = reader.GetAttribute("w");

                                // Elements without a non-empty p attribute are skipped, so only
                                // message elements produce entries.
                                if (!string.IsNullOrEmpty(pseudo))
                                {



                                    var message = new message();
                                    message.pseudo = pseudo;
                                    // DateTime.Parse throws on a missing or malformed t, which
                                    // ends the whole parse through the catch; a value parsed
                                    // without zone information has Kind Unspecified, and
                                    // ToLocalTime treats it as UTC.
                                    message.date = DateTime.Parse(date).ToLocalTime();
                                    message.msg = text;
                                    message.pic = pic;
                                    message.id = id;
                                    message.wav = wav;

                                    // Content type is chosen by priority: non-empty msg means
                                    // text, else a non-empty pic means emoticon or picture, else a
                                    // non-empty wav means audio. If msg, pic and wav are all
                                    // empty, every flag keeps its default false.
                                    if (!string.IsNullOrEmpty(message.msg))
                                    {
                                        message.isText = true;
                                        message.isPic = false;
                                        message.isEmo = false;
                                        message.isWav = false;
                                    }
                                    else
                                        if (!string.IsNullOrEmpty(message.pic))
                                        {
                                            // The emoticon test is a plain substring match on the
                                            // picture path; a pic such as a path under Talk/emo/
                                            // is an emoticon, any other is a picture.
                                            if (message.pic.Contains("Talk/emo/"))
                                            {
                                                message.isPic = false;
                                                message.isEmo = true;
                                                message.isText = false;
                                                message.isWav = false;
                                            }
                                            else
                                            {
                                                message.isEmo = false;
                                                message.isText = false;
                                                message.isPic = true;
                                                message.isWav = false;
                                            }
                                        }
                                        else
                                            if (!string.IsNullOrEmpty(message.wav))
                                            {
                                                message.isEmo = false;
                                                message.isText = false;
                                                message.isPic = false;
                                                message.isWav = true;
                                            }

                                    // Equality is by id alone, so a message already listed is
                                    // never added twice, and a copy with the same id but changed
                                    // fields is ignored.
                                    if (!messages.Contains(message))
                                    {
                                        if (messages.Count == 0)
                                        {
                                            messages.Add(message);

                                        }
                                        else
                                        {
                                            // With ids 50, 40, 30 listed, an incoming 55 is
                                            // inserted at index 0 because 30 < 55, while an
                                            // incoming 20 is appended.
                                            if (Convert.ToInt32(messages[messages.Count - 1].id) < Convert.ToInt32(message.id))
                                            {
                                                messages.Insert(0, message);
                                            }
                                            else
                                            {
                                                messages.Add(message);
                                            }


                                        }
                                    }
                                }
                                break;
                        }

                    }

                }
                else
                {

                }
            }
            catch (Exception)
            {

            }
            finally
            {

                // Resets through the property so bound views see loading end even when the request
                // failed.
                isLoading = false;
            }
        }

        /// <summary>
        /// Asks the server to delete the conversation between from_id and to; no local collection
        /// is changed here, and failures are swallowed.
        /// </summary>
        public async void delete_conv(string from_id, string to)
        {
            try
            {
                HttpClient client = new HttpClient();

                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                // fi and ti carry the two user ids as given.
                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("fi", from_id),
                    new KeyValuePair<string, string>("ti", to),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())

                });

                HttpResponseMessage response = await client.PostAsync("Conv_Delete.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var serverRes = response.Content.ReadAsStringAsync().Result;
                }



            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Loads users matching the optional filters and reconciles onlines with the reply: fetched
        /// profiles missing from onlines are added, and entries absent from the reply are removed.
        /// The reply is first collected in onlinesLocal, so onlines changes only after the whole
        /// XML parsed without an exception.
        /// </summary>
        public async void GetPrivateConv(string myId, string sexFilter, string countryFilter, string ageFilter, string userFilter, bool all)
        {
            // Returns at once while GetMessagesPrivate or another GetPrivateConv holds isLoadingP.
            if (isLoadingP) return;

            try
            {
                isLoadingP = true;
                var onlinesLocal = new ObservableCollection<profile>();
                using HttpClient client = new HttpClient();

                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                // A list instead of an array because filter fields are appended only when set.
                var parameters = new List<KeyValuePair<string, string>>();

                parameters.Add(new KeyValuePair<string, string>("id", myId));
                parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                parameters.Add(new KeyValuePair<string, string>("limit", limitConv.ToString()));
                // Each filter is sent only when non-empty, so null and an empty string both leave
                // that field out.
                if (!string.IsNullOrEmpty(sexFilter))
                    parameters.Add(new KeyValuePair<string, string>("sex", sexFilter));
                if (!string.IsNullOrEmpty(countryFilter))
                    parameters.Add(new KeyValuePair<string, string>("co", countryFilter));
                if (!string.IsNullOrEmpty(ageFilter))
                    parameters.Add(new KeyValuePair<string, string>("ag", ageFilter));
                if (!string.IsNullOrEmpty(userFilter))
                    parameters.Add(new KeyValuePair<string, string>("us", userFilter));
                // c=1 is added only when all is false; with all true the field is absent from the
                // form.
                if (!all)
                    parameters.Add(new KeyValuePair<string, string>("c", "1"));

                var values = new FormUrlEncodedContent(parameters);

                using HttpResponseMessage response = await client.PostAsync("convGet_test2.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var xmlResult = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string sex = reader.GetAttribute("s");
                                string pseudo = reader.GetAttribute("p");
                                string age = reader.GetAttribute("a");
                                string country = reader.GetAttribute("c");
                                string desc = reader.GetAttribute("d");
                                string picture = reader.GetAttribute("pi");
                                string id = reader.GetAttribute("i");
                                string condition = reader.GetAttribute("co");
                                string unread = reader.GetAttribute("u");

                                // Elements without a non-empty p attribute are skipped.
                                if (!string.IsNullOrEmpty(pseudo))
                                {
                                    var us = new profile();
                                    us.unread = unread;
                                    us.pseudo = pseudo;
                                    us.age = age;
                                    // page is the display age: the age text, a space, and the
                                    // localized oldLabel resource.
                                    us.page = age + " " + TALK.Resx.AppResources.oldLabel;
                                    us.country = country;
                                    us.desc = desc;
                                    us.picture = picture;
                                    us.con = condition;
                                    // Builds the flag file name from the country code: pt-BR
                                    // becomes pt-br.png, then pt_br.png. A missing c attribute
                                    // makes ToLower throw, which aborts the parse before onlines
                                    // is touched.
                                    string flagImage = country.ToLower() + ".png";
                                    flagImage = flagImage.Replace('-', '_');
                                    us.pcountry = flagImage;

                                    // Only exactly m selects the male icon; any other value, null
                                    // included, selects the female one.
                                    if(sex=="m")
                                    {
                                        us.psexe = "Images/m.png";
                                    }
                                    else
                                    {
                                        us.psexe = "Images/f.png";
                                    }
                                    us.sexe = sex;
                                    us.id = id;
                                    // Drops duplicates within a single reply, using profile
                                    // equality on id, unread and con.
                                    if (!onlinesLocal.Contains(us))
                                    {
                                        onlinesLocal.Add(us);
                                    }
                                }
                                break;
                        }

                    }

                    // Adds each fetched profile that has no equal entry in onlines; since unread
                    // and con are part of equality, a user whose unread count changed is added as
                    // a new entry here and the old entry is removed in the pass below.
                    foreach (var us in onlinesLocal)
                    {
                        if (!this.onlines.Contains(us))
                        {
                            this.onlines.Add(us);
                        }

                    }

                    // Walks backward so removing at index i never shifts entries still to be
                    // visited; removes every entry with no equal profile in the fetched set.
                    for (int i = this.onlines.Count - 1; i >= 0; i--)
                    {
                        var us = this.onlines[i];
                        if (!onlinesLocal.Contains(us))
                        {
                            this.onlines.Remove(us);
                        }

                    }

                    // Repeats the same backward pass over onlines against onlinesLocal.
                    for (int i = this.onlines.Count - 1; i >= 0; i--)
                    {
                        var us = this.onlines[i];
                        if (!onlinesLocal.Contains(us))
                        {
                            this.onlines.Remove(us);
                        }

                    }
                }
                else
                {

                }
            }
            catch (Exception)
            {

            }
            finally
            {

                // Released on every exit path, which also lets a waiting GetMessagesPrivate call
                // run next time.
                isLoadingP = false;
            }
        }

        /// <summary>
        /// Loads the messages exchanged between toId and fromId into messagesp, deduplicated by id
        /// and placed by the last-entry ordering rule.
        /// </summary>
        public async void GetMessagesPrivate(string toId, string fromId)
        {
            // Blocked as well while GetPrivateConv runs, since both use isLoadingP.
            if (isLoadingP) return;

            try
            {
                isLoadingP = true;
                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("t", toId),
                    new KeyValuePair<string, string>("f", fromId),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });

                using HttpResponseMessage response = await client.PostAsync("chatPrivateGet.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var xmlResult = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string text = reader.GetAttribute("m");
                                string picture = reader.GetAttribute("pi");
                                string date = reader.GetAttribute("t");
                                string id = reader.GetAttribute("i");
                                string sender = reader.GetAttribute("f");
                                string read = reader.GetAttribute("r");
                                string wav = reader.GetAttribute("w");

                                // Here the key attribute is i rather than p; elements without a
                                // non-empty i are skipped.
                                if (!string.IsNullOrEmpty(id))
                                {
                                    var message = new message();

                                    message.from = sender;
                                    // The r attribute text is stored as is, with no conversion.
                                    message.isRead = read;
                                    message.date = DateTime.Parse(date).ToLocalTime();
                                    message.msg = text;
                                    message.pic = picture;
                                    message.id = id;
                                    message.wav = wav;

                                    // Same priority as in GetMessages: text first, then emoticon
                                    // or picture by the Talk/emo/ substring, then audio; with none
                                    // of them, all flags stay false.
                                    if (!string.IsNullOrEmpty(message.msg))
                                    {
                                        message.isText = true;
                                        message.isPic = false;
                                        message.isEmo = false;
                                        message.isWav = false;
                                    }
                                    else
                                        if (!string.IsNullOrEmpty(message.pic))
                                        {
                                            if (message.pic.Contains("Talk/emo/"))
                                            {
                                                message.isPic = false;
                                                message.isEmo = true;
                                                message.isText = false;
                                                message.isWav = false;
                                            }
                                            else
                                            {
                                                message.isEmo = false;
                                                message.isText = false;
                                                message.isWav = false;
                                                message.isPic = true;
                                            }
                                        }
                                        else
                                            if (!string.IsNullOrEmpty(message.wav))
                                            {
                                                message.isWav = true;
                                                message.isEmo = false;
                                                message.isText = false;
                                                message.isPic = false;

                                            }

                                    // Deduplicated by id, so a message already in messagesp keeps
                                    // its stored fields, read state included, even if the server
                                    // now reports them differently.
                                    if (!messagesp.Contains(message))
                                    {
                                        if (messagesp.Count == 0)
                                        {
                                            messagesp.Add(message);

                                        }
                                        else
                                        {
                                            // An id greater than the last entry's goes to index 0,
                                            // any other is appended, as in GetMessages.
                                            if (Convert.ToInt32(messagesp[messagesp.Count - 1].id) < Convert.ToInt32(message.id))
                                            {
                                                messagesp.Insert(0, message);
                                            }
                                            else
                                            {
                                                messagesp.Add(message);
                                            }


                                        }
                                    }
                                }
                                break;
                        }

                    }

                }
                else
                {

                }
            }
            catch (Exception)
            {

            }
            finally
            {

                isLoadingP = false;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        /// <summary>
        /// Raises only when a handler is attached; every property setter and the three collection
        /// forwarders route through here.
        /// </summary>
        private void RaisePropertyChanged(
    string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
