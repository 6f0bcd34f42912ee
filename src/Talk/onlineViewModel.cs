/*
 * Keeps two bindable lists of chat profiles up to date from the chat server: the users currently
 * online and the invitations sent to the current user. GetOnlines and GetInvitation each post
 * form-encoded filters and read the XML reply element by element into a local list of profiles.
 * They then reconcile that list with the bound collection, so profiles that are already shown stay
 * where they are. Each method has its own busy flag, set before the first await and cleared in
 * finally. Every setter, and every edit to the two starting collections, raises PropertyChanged
 * under the property's name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Xml;
using TALK.Resx;
using Xamarin.Forms;

namespace TALK
{
    class onlineViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so all instances share it. It is sent as the "limit" form field on every
        /// GetOnlines request, and a change applies to the next fetch from any instance.
        /// </summary>
        public static int limitOnlines = 50;
        /// <summary>
        /// Cleared in the finally of GetOnlines, so it reads false after every fetch attempt,
        /// whether it succeeded or failed.
        /// </summary>
        private bool _extend;
        /// <summary>
        /// Busy flag for GetOnlines. It is tested and set synchronously before the first await, so
        /// a call made while a fetch is pending returns without posting.
        /// </summary>
        private bool _isLoading;
        private bool _isNewInvite;
        /// <summary>
        /// Busy flag for GetInvitation. It is separate from _isLoading, so an invitation fetch can
        /// run while an online fetch is pending.
        /// </summary>
        private bool _isLoadingI;

        /// <summary>
        /// The change handlers are attached only to these two starting instances. A collection
        /// assigned later through a setter gets only the single notification that the setter
        /// raises, which is how GetInvitation publishes its changes.
        /// </summary>
        public onlineViewModel()
        {
            _invitations = new ObservableCollection<profile>();
            _invitations.CollectionChanged += _invitations_CollectionChanged;
            _onlines = new ObservableCollection<profile>();
            _onlines.CollectionChanged += _onlines_CollectionChanged;
        }

        /// <summary>
        /// Turns any add or remove inside the collection into a change of the whole invitations
        /// property, so bindings on the property refresh as well.
        /// </summary>
        private void _invitations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged("invitations");
        }

        /// <summary>
        /// During a reconcile in GetOnlines this fires once for every profile added or removed.
        /// </summary>
        private void _onlines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged("onlines");
        }

        public bool extend
        {
            get
            {
                return _extend;
            }

            set
            {
                _extend = value;
                this.RaisePropertyChanged("extend");
            }
        }

        public bool isLoading
        {
            get
            {
                return _isLoading;
            }

            set
            {
                _isLoading = value;
                this.RaisePropertyChanged("isLoading");
            }
        }



        /// <summary>
        /// GetInvitation sets this to true whenever a fetch brings an invitation that is not
        /// already listed. Nothing in this class sets it back to false, so a consumer has to clear
        /// it after reacting.
        /// </summary>
        public bool isNewInvite
        {
            get
            {
                return _isNewInvite;
            }

            set
            {
                _isNewInvite = value;
                this.RaisePropertyChanged("isNewInvite");
            }
        }

        public bool isLoadingI
        {
            get
            {
                return _isLoadingI;
            }

            set
            {
                _isLoadingI = value;
                this.RaisePropertyChanged("isLoadingI");
            }
        }

        private ObservableCollection<profile> _onlines;
        public ObservableCollection<profile> onlines
        {
            get
            {
                return _onlines;
            }

            set
            {
                _onlines = value;
                this.RaisePropertyChanged("onlines");
            }
        }


        /// <summary>
        /// Overwritten with the "co" attribute of every parsed element that has a pseudo. After a
        /// fetch it holds the value from the last such element in the reply, even when that element
        /// is the caller's own entry.
        /// </summary>
        private string _con;
        public string con
        {
            get
            {
                return _con;
            }

            set
            {
                _con = value;
                this.RaisePropertyChanged("con");
            }
        }

        private ObservableCollection<profile> _invitations;
        public ObservableCollection<profile> invitations
        {
            get
            {
                return _invitations;
            }

            set
            {
                _invitations = value;
                this.RaisePropertyChanged("invitations");
            }
        }

        /// <summary>
        /// Replaces the online list with the server's current view. Filters that are null or empty
        /// are left out of the request, and all set to false adds c=1. Because the method is async
        /// void, callers cannot await it; they see completion only when isLoading goes back to
        /// false.
        /// </summary>
        public async void GetOnlines(string ageFilter, string countryFilter, string sexFilter, string myPseudo, string userFilter, bool all)
        {
            if (isLoading == true)
            {
                //already loading - cancel
                return;
            }

            try
            {
                isLoading = true;

                // Parsing fills this local list first, so an exception partway through the XML
                // leaves the bound onlines list exactly as it was.
                ObservableCollection<profile> onlinesLocal = new ObservableCollection<profile>();
                using HttpClient httpClient = new HttpClient();

                httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                #region Params
                var parameters = new List<KeyValuePair<string, string>>();
                // A new GUID is generated for each request, so no two posts carry the same uid
                // value.
                parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                parameters.Add(new KeyValuePair<string, string>("limit", limitOnlines.ToString()));

                if (!string.IsNullOrEmpty(sexFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("sex", sexFilter));
                }
                if (!string.IsNullOrEmpty(countryFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("co", countryFilter));
                }
                if (!string.IsNullOrEmpty(ageFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("ag", ageFilter));
                }
                if (!string.IsNullOrEmpty(userFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("us", userFilter));
                }
                if (all == false)
                {
                    parameters.Add(new KeyValuePair<string, string>("c", "1"));
                }

                var content = new FormUrlEncodedContent(parameters);
                #endregion

                using HttpResponseMessage response = await httpClient.PostAsync("onlineGet3.php", content);
                // A non-success status skips parsing and leaves onlines untouched; the finally
                // block still clears extend and isLoading.
                if (response.IsSuccessStatusCode)
                {
                    var xmlResult = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader;
                    reader = XmlReader.Create(new System.IO.StreamReader(response.Content.ReadAsStreamAsync().Result));

                    //result
                    string pseudo;
                    string age;
                    string country;
                    string desc;
                    string picture;

                    string sex;
                    string id;
                    string condition;

                    string longitude;
                    string latitude;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            // Every element is inspected, including any wrapper element. Only
                            // elements with a non-empty p attribute become profiles. GetAttribute
                            // returns null for attributes that are missing.
                            case XmlNodeType.Element: // The node is an element.
                                sex = reader.GetAttribute("s");
                                pseudo = reader.GetAttribute("p");
                                age = reader.GetAttribute("a");
                                country = reader.GetAttribute("c");
                                desc = reader.GetAttribute("d");
                                picture = reader.GetAttribute("pi");
                                id = reader.GetAttribute("i");
                                condition = reader.GetAttribute("co");
                                latitude = reader.GetAttribute("la");
                                longitude = reader.GetAttribute("lo");

                                if (!string.IsNullOrEmpty(pseudo))
                                {
                                    profile prof = new profile();
                                    prof.pseudo = pseudo;
                                    prof.age = age;
                                    // page is the display text: an age of "25" gives "25 "
                                    // followed by the localized oldLabel resource.
                                    prof.page = age + " " + AppResources.oldLabel;
                                    prof.country = country;
                                    prof.desc = desc;
                                    prof.picture = picture;
                                    // Latitude and longitude are packed into one string as
                                    // "la;lo", for example "48.8;2.3". A missing attribute joins
                                    // as empty text, so with both missing the result is ";".
                                    prof.latitude = latitude + ";" + longitude;
                                    con = prof.con = condition;

                                    // Builds the flag image name from the country code: "en-US"
                                    // becomes "en-us.png" and then "en_us.png", the same form the
                                    // country list in profileViewModel uses. If an element has p
                                    // but no c attribute, ToLower throws and the catch ends the
                                    // whole refresh with onlines unchanged.
                                    var lcountry = country.ToLower() + ".png";
                                    lcountry = lcountry.Replace('-', '_');
                                    prof.pcountry = lcountry;

                                    // Only the exact value "m" selects m.png; any other value,
                                    // including null, gets f.png.
                                    if (sex == "m")
                                    {
                                        prof.psexe = "m.png";
                                    }
                                    else
                                    {
                                        prof.psexe = "f.png";
                                    }
                                    prof.sexe = sex;
                                    prof.id = id;

                                    // Leaves out the caller's own pseudo, and skips a profile that
                                    // Contains, using profile's equality, already finds in the
                                    // local list.
                                    if ((!onlinesLocal.Contains(prof) && prof.pseudo != myPseudo))
                                    {
                                        onlinesLocal.Add(prof);
                                    }
                                }
                                break;

                        }
                    }

                    //update connected users
                    foreach (var it in onlinesLocal)
                    {
                        // Profiles that are already present are left in place, so only new
                        // arrivals are appended and existing rows keep their positions.
                        if (!onlines.Contains(it))
                        {
                            onlines.Add(it);
                        }
                    }
                    // Walks backward so that removing an item does not shift the indexes still to
                    // be visited. Each removal drops a user who is missing from the latest reply.
                    for (int i = onlines.Count - 1; i >= 0; i--)
                    {
                        var it = onlines[i];
                        if (!onlinesLocal.Contains(it))
                        {
                            onlines.Remove(it);
                        }
                    }

                    //check if removed
                    for (int i = onlines.Count - 1; i >= 0; i--)
                    {
                        var it = onlines[i];
                        if (!onlinesLocal.Contains(it))
                        {
                            onlines.Remove(it);
                        }
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                // Any failure is swallowed here: network, XML parsing or a null attribute. The
                // finally block still resets the flags, so the next call can run.
                return;
            }
            finally
            {
                // Runs on every path, including the early returns, so isLoading cannot stay true
                // and block later refreshes.
                extend = false;
                isLoading = false;
            }
        }

        /// <summary>
        /// Refreshes invitations for myId. It takes the same optional sex, country and age filters
        /// as GetOnlines but sends no limit or c field, and it is guarded by isLoadingI instead of
        /// isLoading.
        /// </summary>
        public async void GetInvitation(string ageFilter, string countryFilter, string sexFilter, string myId)
        {
            if (this.isLoadingI == true)
            {
                //already loading - cancel
                return;
            }

            try
            {
                isLoadingI = true;

                ObservableCollection<profile> invitationsLocal = new ObservableCollection<profile>();
                using HttpClient httpClient = new HttpClient();

                httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                #region Params
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("id", myId));
                parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));

                if (!string.IsNullOrEmpty(sexFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("sex", sexFilter));
                }
                if (!string.IsNullOrEmpty(countryFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("co", countryFilter));
                }
                if (!string.IsNullOrEmpty(ageFilter))
                {
                    parameters.Add(new KeyValuePair<string, string>("ag", ageFilter));
                }
                var content = new FormUrlEncodedContent(parameters);
                #endregion

                using HttpResponseMessage response = await httpClient.PostAsync("invitationGet.php", content);
                if (response.IsSuccessStatusCode)
                {
                    var xmlResult = response.Content.ReadAsStringAsync().Result;

                    XmlReader reader;
                    reader = XmlReader.Create(new System.IO.StreamReader(response.Content.ReadAsStreamAsync().Result));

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
                                string identifiant = reader.GetAttribute("i");

                                if (!string.IsNullOrEmpty(pseudo))
                                {
                                    profile prof = new profile();
                                    prof.pseudo = pseudo;
                                    prof.age = age;
                                    // Unlike GetOnlines, page gets only the age and a space, and
                                    // the image paths carry folder prefixes.
                                    prof.page = age + " ";
                                    prof.country = country;
                                    prof.desc = desc;
                                    prof.picture = picture;
                                    if (sex == "m")
                                    {
                                        prof.psexe = "Images/m.png";
                                    }
                                    else
                                    {
                                        prof.psexe = "Images/f.png";
                                    }
                                    // No hyphens are replaced here, so "fr-FR" gives
                                    // "/Images/flags/fr-fr.png". A missing c attribute throws here
                                    // as well, and the catch leaves invitations unchanged.
                                    prof.pcountry = "/Images/flags/" + country.ToLower() + ".png";

                                    prof.sexe = sex;
                                    prof.id = identifiant;
                                    if (!invitationsLocal.Contains(prof))
                                    {
                                        invitationsLocal.Add(prof);
                                    }
                                }
                                break;
                        }
                    }

                    // Works on a copy so the bound collection is not edited one item at a time.
                    // isEquals records whether anything was added or removed.
                    var invitationsDefTemp = new ObservableCollection<profile>(this.invitations);
                    bool isEquals = true;
                    //add new invitations
                    foreach (var it in invitationsLocal)
                    {
                        if (!invitationsDefTemp.Contains(it))
                        {
                            isEquals = false;
                            invitationsDefTemp.Add(it);
                            // Set for any invitation not already listed. On the first fetch, while
                            // the list is still empty, every invitation received counts.
                            isNewInvite = true;
                        }
                    }
                    //check if removed
                    for (int i = invitationsDefTemp.Count - 1; i >= 0; i--)
                    {
                        var it = invitationsDefTemp[i];
                        if (!invitationsLocal.Contains(it))
                        {
                            isEquals = false;
                            invitationsDefTemp.Remove(it);
                        }
                    }

                    // The property is replaced only when the set has changed, so bindings get one
                    // invitations notification per changed fetch and none when the reply matches
                    // what is shown.
                    if (isEquals == false)
                    {
                        this.invitations = invitationsDefTemp;
                    }

                }
                return;
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                // Cleared on every path, so a failed fetch does not block the next one.
                this.isLoadingI = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Raises the event only when a handler is attached. The name passed must match the public
        /// property name exactly for bindings to pick it up.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
