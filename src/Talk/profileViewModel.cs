/*
 * Backs a profile and private-chat screen. It offers a fixed country list and tracks a private
 * connection state that server calls move from value to value. Each call posts form-encoded ids
 * with a fresh uid and maps the plain-text reply onto myprivateConnectionState, whose setter
 * notifies bound views. A typical sequence is send_invitation moving to WAITING_ASNWER, then
 * check_invitation calls until the partner answers, with accept_invitation on the other side
 * moving to CONNECTED. send_invitation and send_conv share isLoadingI, and check_invitation has
 * its own isLoadingC.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;

namespace TALK
{
    class profileViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<country> _countryList;
        public ObservableCollection<country> countryList
        {
            get { return _countryList; }
            set
            {
                _countryList = value;
                this.RaisePropertyChanged("countryList");
            }
        }

        #region methods

        /// <summary>
        /// Replaces the list with a new instance, so bound views get a single countryList
        /// notification. The image names use the lowercase, underscore form that onlineViewModel
        /// builds for pcountry.
        /// </summary>
        public void fillCountryList()
        {
            this.countryList = new ObservableCollection<country>();
            this.countryList.Add(new country("fr-fr", "fr_fr.png"));
            this.countryList.Add(new country("en-us", "en_us.png"));
        }

        #endregion


        /// <summary>
        /// Starts at NOT_CONNECTED. Every method below changes it through the setter, so each
        /// transition raises a notification.
        /// </summary>
        private privateConnectionState _myprivateConnectionState = privateConnectionState.NOT_CONNECTED;
        public privateConnectionState myprivateConnectionState
        {
            get { return _myprivateConnectionState; }
            set
            {
                _myprivateConnectionState = value;
                this.RaisePropertyChanged("myprivateConnectionState");
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so bindings and string operations see text
        /// from the start.
        /// </summary>
        private string _country1 = "";
        public string country1
        {
            get { return _country1; }
            set
            {
                _country1 = value;
                this.RaisePropertyChanged("country1");
            }
        }

        /// <summary>
        /// Shared busy flag for send_invitation and send_conv: while either one has a request
        /// pending, a call to either returns at once without posting.
        /// </summary>
        private bool _isLoadingI;
        public bool isLoadingI
        {
            get { return _isLoadingI; }
            set
            {
                _isLoadingI = value;
                this.RaisePropertyChanged("isLoadingI");
            }
        }

        /// <summary>
        /// Busy flag for check_invitation only, so status checks can continue while an invitation
        /// is being sent.
        /// </summary>
        private bool _isLoadingC;
        public bool isLoadingC
        {
            get { return _isLoadingC; }
            set
            {
                _isLoadingC = value;
                this.RaisePropertyChanged("isLoadingC");
            }
        }

        /// <summary>
        /// Asks the server how the invitation between myId and otherId stands and maps the reply
        /// onto the connection state. It is async void, so callers see the result only through
        /// myprivateConnectionState, and a call made while one is pending returns without posting.
        /// </summary>
        public async void check_invitation(string myId, string otherId)
        {
            if (isLoadingC) return;
            try
            {
                if (isLoadingC == false)
                {
                    isLoadingC = true;

                    using HttpClient httpClient = new HttpClient();

                    httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                    #region Params
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("fi", myId));
                    parameters.Add(new KeyValuePair<string, string>("fi2", otherId));
                    parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                    var content = new FormUrlEncodedContent(parameters);
                    #endregion

                    using HttpResponseMessage response = await httpClient.PostAsync("invitationControl.php", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var serverRes = response.Content.ReadAsStringAsync().Result;
                        // The reply is compared as exact text, so extra whitespace or a line break
                        // falls through to default and gives ERROR. A non-success status or an
                        // exception leaves the state unchanged.
                        switch (serverRes)
                        {
                            case "KO":
                                // The same "KO" reply means two things: if the state is already
                                // CONNECTED it becomes PARTNER_LEFT, and from any other state,
                                // such as WAITING_ASNWER, it becomes PARTNER_REFUSED.
                                if (myprivateConnectionState == privateConnectionState.CONNECTED)
                                {
                                    myprivateConnectionState = privateConnectionState.PARTNER_LEFT;
                                }
                                else
                                {
                                    myprivateConnectionState = privateConnectionState.PARTNER_REFUSED;
                                }
                                break;
                            case "0":
                                myprivateConnectionState = privateConnectionState.WAITING_ASNWER;
                                break;
                            case "1":
                                myprivateConnectionState = privateConnectionState.CONNECTED;
                                break;
                            default:
                                myprivateConnectionState = privateConnectionState.ERROR;
                                break;
                        }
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
                // Cleared on every path, so a failed check does not stop later checks.
                isLoadingC = false;
            }
        }

        /// <summary>
        /// Posts the id under "fi" to remove an invitation. It changes no property, has no busy
        /// flag and swallows every failure, so the caller gets no sign of the outcome.
        /// </summary>
        public async void delete_invitation(string from_id)
        {
            try
            {
                HttpClient httpClient = new HttpClient();

                httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                #region Params
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("fi", from_id));
                parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));

                var content = new FormUrlEncodedContent(parameters);
                #endregion

                HttpResponseMessage response = await httpClient.PostAsync("Invitation_Delete.php", content);
                if (response.IsSuccessStatusCode)
                {
                    var serverRes = response.Content.ReadAsStringAsync().Result;
                }

                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Posts the sender and receiver ids to decline an invitation. Like delete_invitation, it
        /// changes no state and swallows failures.
        /// </summary>
        public async void decline_invitation(string from_id, string to_id)
        {
            try
            {
                HttpClient httpClient = new HttpClient();

                httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                #region Params
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("fi", from_id));
                parameters.Add(new KeyValuePair<string, string>("ti", to_id));
                parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                var content = new FormUrlEncodedContent(parameters);
                #endregion

                HttpResponseMessage response = await httpClient.PostAsync("Invitation_Decline.php", content);
                if (response.IsSuccessStatusCode)
                {
                    var serverRes = response.Content.ReadAsStringAsync().Result;
                }
                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Moves the state to CREATE_ASKING before posting so a view can show progress. Only an
        /// exact "OK" reply then gives CONNECTED; any other text, a non-success status or an
        /// exception gives ERROR. There is no busy flag, so every call posts.
        /// </summary>
        public async void accept_invitation(string from_id, string to_id)
        {
            try
            {
                myprivateConnectionState = privateConnectionState.CREATE_ASKING;

                HttpClient httpClient = new HttpClient();

                httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                #region Params
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("fi", from_id));
                parameters.Add(new KeyValuePair<string, string>("ti", to_id));
                parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                var content = new FormUrlEncodedContent(parameters);
                #endregion

                HttpResponseMessage response = await httpClient.PostAsync("Invitation_Update.php", content);
                if (response.IsSuccessStatusCode)
                {
                    var serverRes = response.Content.ReadAsStringAsync().Result;
                    if (serverRes == "OK")
                    {
                        myprivateConnectionState = privateConnectionState.CONNECTED;
                    }
                    else
                    {
                        myprivateConnectionState = privateConnectionState.ERROR;
                    }
                }
                else
                {
                    myprivateConnectionState = privateConnectionState.ERROR;
                }
                return;
            }
            catch (Exception ex)
            {
                myprivateConnectionState = privateConnectionState.ERROR;
            }
        }

        /// <summary>
        /// Sends an invitation that carries the sender's profile fields. The keys s, p, a, c, d and
        /// pi are the same names that GetInvitation in onlineViewModel reads back as XML
        /// attributes.
        /// </summary>
        public async void send_invitation(string from_id, string to_id, string sex, string country, string descr, string pseudo, string pic, string age)
        {
            if (isLoadingI) return;
            try
            {
                if (isLoadingI == false)
                {
                    isLoadingI = true;
                    // Set before the request so a view can show progress. An exact "OK" then moves
                    // the state to WAITING_ASNWER, the same state that a "0" reply from
                    // check_invitation gives; anything else becomes ERROR.
                    myprivateConnectionState = privateConnectionState.CREATE_ASKING;
                    HttpClient httpClient = new HttpClient();

                    httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                    #region Params
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("ti", to_id));
                    parameters.Add(new KeyValuePair<string, string>("a", age));
                    parameters.Add(new KeyValuePair<string, string>("fi", from_id));
                    parameters.Add(new KeyValuePair<string, string>("s", sex));
                    parameters.Add(new KeyValuePair<string, string>("c", country));
                    parameters.Add(new KeyValuePair<string, string>("d", descr));
                    parameters.Add(new KeyValuePair<string, string>("pi", pic));
                    parameters.Add(new KeyValuePair<string, string>("p", pseudo));
                    parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                    var content = new FormUrlEncodedContent(parameters);
                    #endregion

                    HttpResponseMessage response = await httpClient.PostAsync("Invitation_Insert.php", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var serverRes = response.Content.ReadAsStringAsync().Result;
                        if (serverRes == "OK")
                        {
                            myprivateConnectionState = privateConnectionState.WAITING_ASNWER;
                        }
                        else
                        {
                            myprivateConnectionState = privateConnectionState.ERROR;
                        }
                    }
                    else
                    {
                        myprivateConnectionState = privateConnectionState.ERROR;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                myprivateConnectionState = privateConnectionState.ERROR;
                return;
            }
            finally
            {
                // Cleared on every path, including the exception path that sets ERROR, so a failed
                // send does not block later sends.
                isLoadingI = false;
            }
        }

        /// <summary>
        /// Asks the server to create a conversation between id1 and id2 and sets CREATE_ASKING.
        /// After a success or a non-success status the state stays at CREATE_ASKING; only an
        /// exception changes it, to ERROR.
        /// </summary>
        public async void send_conv(string id1, string id2)
        {
            if (isLoadingI) return;
            try
            {
                if (isLoadingI == false)
                {
                    isLoadingI = true;
                    myprivateConnectionState = privateConnectionState.CREATE_ASKING;
                    HttpClient httpClient = new HttpClient();

                    httpClient.BaseAddress = new Uri("http://www.chatservice.example/Talk/");

                    #region Params
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("p1", id1));
                    parameters.Add(new KeyValuePair<string, string>("p2", id2));
                    parameters.Add(new KeyValuePair<string, string>("uid", Guid.NewGuid().ToString()));
                    var content = new FormUrlEncodedContent(parameters);
                    #endregion

                    HttpResponseMessage response = await httpClient.PostAsync("Conv_Insert.php", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var serverRes = response.Content.ReadAsStringAsync().Result;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                myprivateConnectionState = privateConnectionState.ERROR;
                return;
            }
            finally
            {
                isLoadingI = false;
            }
        }


        private bool _isLoading;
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
        /// Starts as an empty profile, so bindings to its members find an object before anything is
        /// assigned.
        /// </summary>
        private profile _myProfile = new profile();
        public profile myProfile
        {
            get
            {
                return _myProfile;
            }
            set
            {
                _myProfile = value;
                this.RaisePropertyChanged("myProfile");
            }
        }

        public void getMyProfile()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached. The names passed must match the public
        /// property names exactly.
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
