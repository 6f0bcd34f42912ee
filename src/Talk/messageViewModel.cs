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
        public static int limitConv = 100;

        private ObservableCollection<profile> _onlines;
        public ObservableCollection<profile> onlines
        {
            get { return _onlines; }
            set { _onlines = value; RaisePropertyChanged("onlines"); }
        }
        public messageViewModel()
        {
            _onlines = new ObservableCollection<profile>();
            _messages = new ObservableCollection<message>();
            _messagesp = new ObservableCollection<message>();
            _messagespl = new ObservableCollection<profile>();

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
        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; RaisePropertyChanged("isLoading"); }
        }


        private bool _isLoadingP;
        public bool isLoadingP
        {
            get { return _isLoadingP; }
            set { _isLoadingP = value; RaisePropertyChanged("isLoadingP"); }
        }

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


        private ObservableCollection<profile> _messagespl;
        public ObservableCollection<profile> messagespl
        {
            get { return _messagespl; }
            set { _messagespl = value; RaisePropertyChanged("messagespl"); }
        }
        private ObservableCollection<message> _messages;
        public ObservableCollection<message> messages
        {
            get { return _messages; }
            set { _messages = value; RaisePropertyChanged("messages"); }
        }
        private ObservableCollection<message> _messagesp;
        public ObservableCollection<message> messagesp
        {
            get { return _messagesp; }
            set { _messagesp = value; RaisePropertyChanged("messagesp"); }
        }

        public async void markReadf(string ids)
        {
            try
            {
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");
                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("id", ids),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });
                HttpResponseMessage response = await client.PostAsync("markRead.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var result2 = response.Content.ReadAsStringAsync().Result;
                }
                else
                {

                }

            }
            catch(Exception)
            {

            }
        }

        public async void GetMessagesPrivateList(string ido, string listP)
        {
            if (_isLoadingPm) return;
            try
            {
                _isLoadingPm = true;

                var messag = new ObservableCollection<profile>();
                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("id", ido),
                    new KeyValuePair<string, string>("l", listP),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });

                using HttpResponseMessage response = await client.PostAsync("privateGet.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var result2 = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string p = reader.GetAttribute("p");
                                string sex = reader.GetAttribute("s");
                                string unread = reader.GetAttribute("c");
                                string pic = reader.GetAttribute("pi");
                                string id = reader.GetAttribute("i");


                                if (!string.IsNullOrEmpty(p))
                                {
                                    var m = new profile();
                                    m.pseudo = p;
                                    m.sexe = sex;
                                    m.id = id;
                                    m.unread = unread;
                                    m.picture = pic;

                                    if (!messagespl.Contains(m))
                                    {
                                        if (messagespl.Count == 0)
                                        {
                                            messagespl.Add(m);

                                        }
                                        else
                                        {
                                            if (Convert.ToInt32(messagespl[messagespl.Count - 1].id) < Convert.ToInt32(m.id))
                                            {
                                                messagespl.Insert(0, m);
                                            }
                                            else
                                            {
                                                messagespl.Add(m);
                                            }

                                        }
                                    }
                                    else
                                    {
                                        messagespl[messagespl.IndexOf(m)].unread = m.unread;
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

                _isLoadingPm = false;
            }
        }

        public async void GetMessages()
        {
            if (isLoading ) return;

            try
            {
                isLoading = true;
                var movies = new ObservableCollection<message>();
                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });

                using HttpResponseMessage response = await client.PostAsync("chatGlobalGet.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var result2 = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string p = reader.GetAttribute("p");
                                string m = reader.GetAttribute("m");
                                string pic = reader.GetAttribute("pi");
                                string date = reader.GetAttribute("t");
                                string id = reader.GetAttribute("i");
                                string wav = reader.GetAttribute("w");

                                if (!string.IsNullOrEmpty(p))
                                {



                                    var message = new message();
                                    message.pseudo = p;
                                    message.date = DateTime.Parse(date).ToLocalTime();
                                    message.msg = m;
                                    message.pic = pic;
                                    message.id = id;
                                    message.wav = wav;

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

                                    if (!messages.Contains(message))
                                    {
                                        if (messages.Count == 0)
                                        {
                                            messages.Add(message);

                                        }
                                        else
                                        {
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

                isLoading = false;
            }
        }

        public async void delete_conv(string from_id, string to)
        {
            try
            {
                HttpClient client = new HttpClient();

                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("fi", from_id),
                    new KeyValuePair<string, string>("ti", to),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())

                });

                HttpResponseMessage response = await client.PostAsync("Conv_Delete.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var result2 = response.Content.ReadAsStringAsync().Result;
                }



            }
            catch (Exception)
            {

            }
        }

        public async void GetPrivateConv(string id, string sexp, string countryp, string agep, string userp, bool all)
        {
            if (isLoadingP) return;

            try
            {
                isLoadingP = true;
                var onlines = new ObservableCollection<profile>();
                using HttpClient client = new HttpClient();

                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var con = new List<KeyValuePair<string, string>>();

                con.Add(new KeyValuePair<string, string>("id", id));
                con.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                con.Add(new KeyValuePair<string, string>("limit", limitConv.ToString()));
                if (!string.IsNullOrEmpty(sexp))
                    con.Add(new KeyValuePair<string, string>("sex", sexp));
                if (!string.IsNullOrEmpty(countryp))
                    con.Add(new KeyValuePair<string, string>("co", countryp));
                if (!string.IsNullOrEmpty(agep))
                    con.Add(new KeyValuePair<string, string>("ag", agep));
                if (!string.IsNullOrEmpty(userp))
                    con.Add(new KeyValuePair<string, string>("us", userp));
                if (!all)
                    con.Add(new KeyValuePair<string, string>("c", "1"));

                var values = new FormUrlEncodedContent(con);

                using HttpResponseMessage response = await client.PostAsync("convGet_test2.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var result2 = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string s = reader.GetAttribute("s");
                                string p = reader.GetAttribute("p");
                                string a = reader.GetAttribute("a");
                                string c = reader.GetAttribute("c");
                                string d = reader.GetAttribute("d");
                                string pi = reader.GetAttribute("pi");
                                string i = reader.GetAttribute("i");
                                string co = reader.GetAttribute("co");
                                string u = reader.GetAttribute("u");

                                if (!string.IsNullOrEmpty(p))
                                {
                                    var us = new profile();
                                    us.unread = u;
                                    us.pseudo = p;
                                    us.age = a;
                                    us.page = a + " " + TALK.Resx.AppResources.oldLabel;
                                    us.country = c;
                                    us.desc = d;
                                    us.picture = pi;
                                    us.con = co;
                                    string tern = c.ToLower() + ".png";
                                    tern = tern.Replace('-', '_');
                                    us.pcountry = tern;

                                    if(s=="m")
                                    {
                                        us.psexe = "Images/m.png";
                                    }
                                    else
                                    {
                                        us.psexe = "Images/f.png";
                                    }
                                    us.sexe = s;
                                    us.id = i;
                                    if (!onlines.Contains(us))
                                    {
                                        onlines.Add(us);
                                    }
                                }
                                break;
                        }

                    }

                    foreach (var us in onlines)
                    {
                        if (!this.onlines.Contains(us))
                        {
                            this.onlines.Add(us);
                        }

                    }

                    for (int i = this.onlines.Count - 1; i >= 0; i--)
                    {
                        var us = this.onlines[i];
                        if (!onlines.Contains(us))
                        {
                            this.onlines.Remove(us);
                        }

                    }

                    for (int i = this.onlines.Count - 1; i >= 0; i--)
                    {
                        var us = this.onlines[i];
                        if (!onlines.Contains(us))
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

                isLoadingP = false;
            }
        }

        public async void GetMessagesPrivate(string too, string fromm)
        {
            if (isLoadingP) return;

            try
            {
                isLoadingP = true;
                var movies = new ObservableCollection<message>();
                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                var values = new FormUrlEncodedContent(new[] 
                {  
                    new KeyValuePair<string, string>("t", too),
                    new KeyValuePair<string, string>("f", fromm),
                    new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString())
                });

                using HttpResponseMessage response = await client.PostAsync("chatPrivateGet.php", values);
                if (response.IsSuccessStatusCode)
                {
                    var result2 = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader = XmlReader.Create(new StreamReader(response.Content.ReadAsStreamAsync().Result));
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                string mm = reader.GetAttribute("m");
                                string pi = reader.GetAttribute("pi");
                                string t = reader.GetAttribute("t");
                                string i = reader.GetAttribute("i");
                                string f = reader.GetAttribute("f");
                                string r = reader.GetAttribute("r");
                                string w = reader.GetAttribute("w");

                                if (!string.IsNullOrEmpty(i))
                                {
                                    var message = new message();

                                    message.from = f;
                                    message.isRead = r;
                                    message.date = DateTime.Parse(t).ToLocalTime();
                                    message.msg = mm;
                                    message.pic = pi;
                                    message.id = i;
                                    message.wav = w;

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

                                    if (!messagesp.Contains(message))
                                    {
                                        if (messagesp.Count == 0)
                                        {
                                            messagesp.Add(message);

                                        }
                                        else
                                        {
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
