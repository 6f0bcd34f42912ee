/*
 * Settings page that runs login, logout and the circuit-wide options. Handle_ClickedAccedi parses
 * the access code, stores Hash, Password and CodCircoscrizione on App, shows a download popup and
 * starts LoadRealmAsync. The data store answers through MessagingCenter with LoadRealmCheck,
 * LoadRealmNOConnect or CheckVersion, and LoadRealmCheck can itself send CheckVersion. On success
 * LoadRealmCheck fills the App-wide state (OrId, Oratore, Congregazione, Circoscrizione, Admin),
 * push tags and stored properties, then broadcasts OratoriRender and LoadRealmOK so other pages
 * reload. Handle_ClickedEsci clears the same state and sends LoadRealmKO; the bound Is* flags
 * decide which sections the page shows.
 */
using Com.OneSignal;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Talk.Models;
using Talk.Services;
using Talk.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    public partial class ImpostazioniView : ContentPage
    {
        /// <summary>
        /// True only while LoadRealmCheck aligns the reservation switches with the stored circuit
        /// settings, so Handle_ToggledPrenotazione does not write those values straight back.
        /// </summary>
        bool isStarting;

        bool _isSuperAdmin;
        bool _isAdmin;
        bool _isOratore;
        bool _isConnect;
        bool _isViewCollaboratore;
        bool _isCoordinatore;
        /// <summary>
        /// Every place that sets IsConnect also sets this to its opposite.
        /// </summary>
        bool _isDisconnect;
        bool _isAccedi;

        public Oratore Oratore { get; set; }
        public Circoscrizione Circoscrizione { get; set; }
        public IList<Oratore> ListaOratori { get; set; }
        /// <summary>
        /// When true, LoadRealmCheck skips the privacy prompt and the AggiornaLogin call; it is set
        /// by the fixed-hash login and by picking a speaker in PickerOratori.
        /// </summary>
        public bool NoPrivacy { get; set; }
        
        public string Version { get; set; }
        /// <summary>
        /// Compared in LoadRealmCheck with App.VersioneMinima to force an update.
        /// </summary>
        public int VersionId { get; set; }
        public string StoreName { get; set; }

        public bool IsSuperAdmin { get { return _isSuperAdmin; } set { _isSuperAdmin = value; OnPropertyChanged("IsSuperAdmin"); } }
        public bool IsAdmin { get { return _isAdmin; } set { _isAdmin = value; OnPropertyChanged("IsAdmin"); } }
        public bool IsOratore { get { return _isOratore; } set { _isOratore = value; OnPropertyChanged("IsOratore"); } }
        public bool IsConnect { get { return _isConnect; } set { _isConnect = value; OnPropertyChanged("IsConnect"); } }
        public bool IsViewCollaboratore { get { return _isViewCollaboratore; } set { _isViewCollaboratore = value; OnPropertyChanged("IsViewCollaboratore"); } }
        public bool IsCoordinatore { get { return _isCoordinatore; } set { _isCoordinatore = value; OnPropertyChanged("IsCoordinatore"); } }

        public bool IsDisconnect { get { return _isDisconnect; } set { _isDisconnect = value; OnPropertyChanged("IsDisconnect"); } }
        public bool IsAccedi { get { return _isAccedi; } set { _isAccedi = value; OnPropertyChanged("IsAccedi"); } }

        public ImpostazioniView()
        {
            InitializeComponent();

            Version = "Talk App vrm " + DependencyService.Get<Interfaces.IVersion>().GetAppVersion();
            VersionId = DependencyService.Get<Interfaces.IVersion>().GetAppIdVersion();
            StoreName = DependencyService.Get<Interfaces.IVersion>().StoreName();
            NoPrivacy = false;

            // In the designer the constructor stops here, before pickers, subscriptions and
            // BindingContext are set up.
            if (DesignMode.IsDesignModeEnabled)
            {
                return;
            }

            // The pickers start empty and are filled by caricaPickerCong and caricaPickerGiorni
            // after a successful login.
            PickerNumeroCong.ItemsSource = new List<string> { };
            PickerNumeroGiorni.ItemsSource = new List<string> { };

            // A stored non-zero hash means a login is expected to be in progress, so the page
            // starts busy and the login button starts hidden.
            IsBusy = (App.Hash != 0);
            IsConnect = false;
            IsAdmin = false;
            IsSuperAdmin = false;
            IsOratore = false;
            IsDisconnect = !IsConnect;
            IsAccedi = App.Hash == 0;

            if (App.Hash != 0)
            {
                // The code is shown in the same "hash-circuit" form that Handle_ClickedAccedi
                // splits, e.g. hash 12345 and circuit "AB" give "12345-AB".
                EntryCodice.Text = App.Hash.ToString() + '-' + App.CodCircoscrizione;
                EntryPwd.Text = App.Password;
            }
            
            BindingContext = this;

            // A string message named "Password" replaces the password entry text.
            MessagingCenter.Subscribe<string>(this, "Password", password => EntryPwd.Text = password);

            // A failed connection returns the page to the logged-out state. PopupNavigation throws
            // when no popup is open, so the loading popup is closed inside an empty catch.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmNOConnect", async item =>
            {
                IsBusy = false;
                IsConnect = false;
                IsDisconnect = !IsConnect;
                IsAccedi = true;
                IsAdmin = false;
                IsSuperAdmin = false;
                await DisplayAlert("Connessione non riuscita", "Verificare la propria linea dati oppure riprovare piu' tardi", "Ok");
                try
                {
                    await PopupNavigation.Instance.PopAsync();
                }
                catch (Exception)
                {
                }
            });


            // Resets every login flag and App-wide value and removes the push tags, then shows
            // App.MessaggioErrore, offering the store update only when App.IsVersioneDisponibile
            // is true.
            MessagingCenter.Subscribe<RealmDataStore>(this, "CheckVersion", async item =>
            {
                IsAdmin = false;
                App.Admin = false;
                IsSuperAdmin = false;
                IsConnect = false;
                IsDisconnect = !IsConnect;
                IsAccedi = true;
                IsCoordinatore = false;
                IsViewCollaboratore = false;
                IsOratore = false;
                App.Admin = false;
                App.Collaboratore = false;
                App.OrId = null;
                App.Congregazione = null;
                App.Circoscrizione = null;
                Circoscrizione = null;
                App.Oratore = null;
                App.DiscorsoDaStabilire = null;
                OneSignal.Current.DeleteTag("UserName");
                OneSignal.Current.DeleteTag("Name");
                OneSignal.Current.DeleteTag("Role");
                OneSignal.Current.DeleteTag("CiId");
                try
                {
                    await PopupNavigation.Instance.PopAsync();
                }
                catch (Exception)
                {
                }

                if (App.IsVersioneDisponibile)
                {
                    if (await DisplayAlert("Versione di Talk App", App.MessaggioErrore, "Aggiorna da " + StoreName, "Annulla"))
                    {
                        DependencyService.Get<Interfaces.IVersion>().UpdateApp();
                    }
                }
                else
                {
                    await DisplayAlert("Talk App", App.MessaggioErrore, "Ok");
                }

                // MainPage is cast to TabbedPage, and the last tab is selected before
                // OratoriRenderExit is sent.
                var tabbedPage = (TabbedPage)Application.Current.MainPage;
                tabbedPage.CurrentPage = tabbedPage.Children[tabbedPage.Children.Count - 1];

                MessagingCenter.Send<string>("OratoriRenderExit", "OratoriRenderExit");

            });


            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmCheck", async item =>
            {
                IsAdmin = false;
                App.Admin = false;
                IsSuperAdmin = false;
                // One fixed hash loads the admin speaker through CercaOratoreAdmin without
                // checking the password, and also skips the privacy prompt through NoPrivacy.
                if (App.Hash == 250613)
                {
                    Oratore = App.realmDataStore.CercaOratoreAdmin();
                    NoPrivacy = true;
                    IsSuperAdmin = true;
                }
                else if (App.Hash != 0)
                {
                    Oratore = App.realmDataStore.CercaOratoreHash(App.Hash, App.Password);
                }
                IsBusy = false;
                App.Circoscrizione = App.realmDataStore.Circoscrizione();
                // The minimum-version check comes after the lookup but before any state is filled,
                // so an outdated app never reaches the logged-in state.
                if (VersionId < App.VersioneMinima)
                {
                    MessagingCenter.Send<RealmDataStore>(App.realmDataStore, "CheckVersion");
                    App.MessaggioErrore = "E' necessario aggiornare l'App all'ultima versione";
                    App.IsVersioneDisponibile = true;
                    return;
                }
                // A null speaker means the code and password matched nobody, so the full reset
                // runs and the user is sent back to the last tab.
                if (Oratore == null)
                {
                    IsConnect = false;
                    IsDisconnect = !IsConnect;
                    IsAccedi = true;
                    IsCoordinatore = false;
                    IsViewCollaboratore = false;
                    IsOratore = false;
                    App.Admin = false;
                    App.Collaboratore = false;
                    App.OrId = null;
                    App.Congregazione = null;
                    App.Circoscrizione = null;
                    Circoscrizione = null;
                    App.Oratore = null;
                    App.DiscorsoDaStabilire = null;
                    OneSignal.Current.DeleteTag("UserName");
                    OneSignal.Current.DeleteTag("Name");
                    OneSignal.Current.DeleteTag("Role");
                    OneSignal.Current.DeleteTag("CiId");
                    try
                    {
                        await PopupNavigation.Instance.PopAsync();
                    }
                    catch (Exception)
                    {
                    }
                    await DisplayAlert("Codice/Password non validi", "Il codice digitato non corrisponde ad un oratore presente sul sistema oppure la password è errata. Controllare i dati inseriti", "Ok");

                    var tabbedPage = (TabbedPage)Application.Current.MainPage;
                    tabbedPage.CurrentPage = tabbedPage.Children[tabbedPage.Children.Count - 1];

                    MessagingCenter.Send<string>("OratoriRenderExit", "OratoriRenderExit");
                }
                else
                {
                    try
                    {
                        await PopupNavigation.Instance.PopAsync();
                    }
                    catch (Exception)
                    {
                    }
                    App.Circoscrizione = App.realmDataStore.Circoscrizione();
                    Circoscrizione = App.Circoscrizione;
                    OnPropertyChanged("Circoscrizione");
                    // The privacy text is shown only to a non-collaborator who has not accepted
                    // yet and did not log in through NoPrivacy. Refusing re-enables login and
                    // returns before IsConnect or any App-wide value is set.
                    if (!NoPrivacy && !Oratore.PrivacyOk && !App.Collaboratore)
                    {
                        if (await DisplayAlert("Informativa Privacy", App.Circoscrizione.Privacy, "Accetto", "Rifiuto"))
                        {
                            App.realmDataStore.SetPrivacy(Oratore);
                        }
                        else
                        {
                            IsAccedi = true;
                            return;
                        }

                    } 
                    IsConnect = true;
                    IsDisconnect = !IsConnect;
                    IsAccedi = false;
                    IsOratore = !App.Collaboratore;
                    IsCoordinatore = Oratore.IsCoordinatore || Oratore.IsAssistente;

                    // The collaborator code is the absolute hash of "C" plus the speaker's OrId,
                    // followed by the circuit code, in the same "number-circuit" form as the login
                    // code.
                    int hashCollaboratore = ("C" + Oratore.OrId).GetHashCode();
                    hashCollaboratore = Math.Abs(hashCollaboratore);
                    EntryCollaboratore.Text = hashCollaboratore.ToString() + '-' + App.CodCircoscrizione;
                    App.Admin = Oratore.IsAdmin;
                    IsAdmin = Oratore.IsAdmin;
                    // The collaborator section is visible to coordinators, assistants and admins.
                    IsViewCollaboratore = IsCoordinatore || IsAdmin;
                    OnPropertyChanged("Oratore");

                    // Setting a switch raises its toggled handler, which is why the isStarting
                    // guard wraps these assignments.
                    isStarting = true;
                    if (App.Circoscrizione.Prenotazione && !SwitchPrenotazione.IsToggled)
                    {
                        SwitchPrenotazione.IsToggled = true;
                    }
                    else if (!App.Circoscrizione.Prenotazione && SwitchPrenotazione.IsToggled)
                    {
                        SwitchPrenotazione.IsToggled = false;
                    }

                    if (App.Circoscrizione.PrenotazioneObbligatoria && !SwitchPrenotazioneObbligatoria.IsToggled)
                    {
                        SwitchPrenotazioneObbligatoria.IsToggled = true;
                    }
                    else if (!App.Circoscrizione.PrenotazioneObbligatoria && SwitchPrenotazioneObbligatoria.IsToggled)
                    {
                        SwitchPrenotazioneObbligatoria.IsToggled = false;
                    }

                    isStarting = false;
                    // This assignment is outside the guard, so a change raises
                    // Handle_ToggledRotazione, which calls ImpostaRotazione with the same value.
                    SwitchRotazione.IsToggled = App.Circoscrizione.Rotazione;
                    SwitchRiserva.IsToggled = Oratore.IsRiserva;
                    App.OrId = Oratore.OrId;
                    App.Congregazione = Oratore.Congregazione;
                    App.Oratore = Oratore;
                    App.DiscorsoDaStabilire = App.realmDataStore.DiscorsoDaStabilire();

                    // The congregation count sets the range offered by the rotation picker.
                    var nCong = App.realmDataStore.ListaCongregazioni().Count();
                    int nGiorni = App.Circoscrizione.GiorniScadenzaPrenotazione;

                    caricaPickerCong(nCong);
                    caricaPickerGiorni(nGiorni);
                    // Only admins get the list of speakers they can log in as; everyone else gets
                    // an empty list.
                    PickerOratori.ItemsSource = IsAdmin ? App.realmDataStore.ListaOratori().ToList() : new List<Oratore>();

                    // A collaborator loses every admin and coordinator right even when the speaker
                    // record has them, and gets push tags built from the congregation id instead
                    // of the speaker.
                    if (App.Collaboratore)
                    {
                        IsCoordinatore = false;
                        IsViewCollaboratore = false;
                        IsAdmin = false;
                        App.Admin = false;
                        IsSuperAdmin = false;
                        OneSignal.Current.SendTag("UserName","Collaboratore-" + App.Congregazione.CoId + "-" + App.CodCircoscrizione);
                        OneSignal.Current.SendTag("Name", "Collaboratore-" + App.Congregazione.CoId + "-" + App.CodCircoscrizione);
                        EntryNome.Text = "Collaboratore";
                        EntryCognome.Text = "Collaboratore";
                        
                    }
                    else
                    {
                        OneSignal.Current.SendTag("UserName", App.Oratore.Codice.ToString() + "-" + App.CodCircoscrizione);
                        OneSignal.Current.SendTag("Name", App.Oratore.Nominativo);
                        OneSignal.Current.SendTag("Role", App.Oratore.IsCoordinatore ? "Admin" : (App.Oratore.IsAssistente ? "Assistente" : "Oratore"));
                        OneSignal.Current.SendTag("CiId", App.CodCircoscrizione);
                        OneSignal.Current.DeleteTag("Errore");
                        OneSignal.Current.DeleteTag("Errore Inner");
                        OneSignal.Current.DeleteTag("OrId");
                        if (!NoPrivacy)
                        {
                            // The login is recorded only for normal logins, not for the fixed-hash
                            // or picker-based ones.
                            App.realmDataStore.AggiornaLogin(App.Oratore);
                        }
                        EntryNome.Text = App.Oratore.Nome;
                        EntryCognome.Text = App.Oratore.Cognome;
                    }

                    EntryCodice.Text = App.Hash.ToString() + '-' + App.CodCircoscrizione;

                    // The code, password and OrId are saved in the application properties;
                    // Handle_ClickedEsci later blanks CODICE and PASSWORD.
                    Application.Current.Properties["CODICE"] = EntryCodice.Text;
                    Application.Current.Properties["PASSWORD"] = EntryPwd.Text;
                    Application.Current.Properties["ORID"] = App.OrId; //SalvaOrid            
                    await Application.Current.SavePropertiesAsync();

                    MessagingCenter.Send<string>("OratoriRender", "OratoriRender");

                    // LoadRealmOK makes every subscribed page, such as DiscorsoView, recompute its
                    // rights and reload its lists.
                    MessagingCenter.Send<RealmDataStore>(App.realmDataStore, "LoadRealmOK");
                }
            });
        }

        void Handle_ClickedPrenotazioni(object sender, EventArgs e)
        {
            Navigation.PushAsync(new GestionePrenotazioniView());
        }

        void Handle_NumeroCongSelectedIndexChanged(object sender, EventArgs e)
        {
            if (PickerNumeroCong.SelectedItem != null)
            {
                // The picker items read "N congregazioni", so the number before the first space is
                // parsed, e.g. "5 congregazioni" gives 5.
                int nCong = int.Parse((PickerNumeroCong.SelectedItem as string).Split(' ')[0]);
                App.realmDataStore.ImpostaRotazione(SwitchRotazione.IsToggled, nCong);
            }
        }

        void Handle_NumeroGiorniSelectedIndexChanged(object sender, EventArgs e)
        {
            if (PickerNumeroGiorni.SelectedItem != null)
            {
                // Same parsing for "N giorni", e.g. "10 giorni" gives 10; both reservation
                // switches are saved along with it.
                int nGiorni = int.Parse((PickerNumeroGiorni.SelectedItem as string).Split(' ')[0]);

                App.realmDataStore.ImpostaPrenotazione(SwitchPrenotazione.IsToggled, SwitchPrenotazioneObbligatoria.IsToggled, nGiorni);
            }
        }

        /// <summary>
        /// Offers counts from nCong/3 up to nCong-2 and preselects RotazioneNumeroMinimo, where 0
        /// means nCong. With 12 congregations the options are 4 to 10, and a minimum of 6 selects
        /// index 2. A minimum of 0 becomes 12, which is not offered, so nothing is selected.
        /// </summary>
        private void caricaPickerCong(int nCong)
        {
            int nCongMin = App.Circoscrizione.RotazioneNumeroMinimo;
            if (nCongMin == 0)
            {
                nCongMin = nCong;
            }
            List<string> listCong = new List<string>();
            int start = nCong / 3;
            int selectedIndex = -1;
            int index = 0;
            for (int i = start; i <= nCong - 2; i++)
            {
                listCong.Add(i.ToString() + " congregazioni");
                if (i == nCongMin)
                {
                    selectedIndex = index;
                }
                index++;
            }
            PickerNumeroCong.ItemsSource = listCong;
            PickerNumeroCong.SelectedIndex = selectedIndex;
        }

        private void caricaPickerGiorni(int nGiorni)
        {
            List<string> listGiorni = new List<string>();
            listGiorni.Add("7 giorni");
            listGiorni.Add("10 giorni");
            listGiorni.Add("15 giorni");
            PickerNumeroGiorni.ItemsSource = listGiorni;
            // Stored 7 or 0 selects "7 giorni", 10 selects "10 giorni", and any other value
            // selects "15 giorni".
            PickerNumeroGiorni.SelectedIndex = (nGiorni == 7 || nGiorni == 0) ? 0 : (nGiorni == 10 ? 1 : 2);
        }

        private void Handle_ToggledRiserva(object sender, ToggledEventArgs e)
        {
            App.realmDataStore.ImpostaRiserva(Oratore, SwitchRiserva.IsToggled);
        }

        private void Handle_ToggledPrenotazione(object sender, ToggledEventArgs e)
        {
            // Outside login, turning reservations off also turns mandatory reservation off before
            // both are saved with the current deadline.
            if (!isStarting)
            {
                if (!SwitchPrenotazione.IsToggled)
                {
                    SwitchPrenotazioneObbligatoria.IsToggled = false;
                }

                App.realmDataStore.ImpostaPrenotazione(SwitchPrenotazione.IsToggled, SwitchPrenotazioneObbligatoria.IsToggled, App.Circoscrizione.GiorniScadenzaPrenotazione);
            }
        }

        private void Handle_ToggledRotazione(object sender, ToggledEventArgs e)
        {
            App.realmDataStore.ImpostaRotazione(SwitchRotazione.IsToggled, -1);
        }

        private void Handle_CambiaPwd(object sender, EventArgs e)
        {
            PopupNavigation.Instance.PushAsync(new CambioPwdPage(), true);
        }

        /// <summary>
        /// Builds a newline-separated text of the nearby programmes that have a speaker and writes
        /// it to the console; any exception is swallowed.
        /// </summary>
        private void Handle_ClickedInvia(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                var listaProgrammi = App.realmDataStore.DiscorsiVicini();
                var elenco = "\n";
                foreach (Programma programma in listaProgrammi)
                {
                    if (programma.Oratore != null)
                    {
                        elenco += programma + "\n";
                    }
                }

                Console.Write(elenco);
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Data removal needs two separate confirmations. Afterwards the page is popped and the
        /// logout handler runs to clear the session.
        /// </summary>
        async void Handle_ClickedEliminaDatiApp(object sender, EventArgs e)
        {
            string[] pulsanti = { };
            string actionSheet = await DisplayActionSheet("Eliminare tutti i dati dell'App?", "Annulla", "Elimina Dati App", pulsanti);
            if (actionSheet == "Elimina Dati App")
            {
                actionSheet = await DisplayActionSheet("Attenzione: nessun utente potrà accedere e i dati andranno persi!", "Annulla", "Conferma Elimina Dati App", pulsanti);
                if (actionSheet == "Conferma Elimina Dati App")
                {
                    App.realmDataStore.RemoveApp();
                    await Navigation.PopAsync();
                    Handle_ClickedEsci(sender, e);
                }
            }
        }

        private void Handle_ClickedInactive(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                var listaOratori = App.realmDataStore.OratoriNoPrivacy();
                var elenco = "\n";
                foreach (var oratore in listaOratori)
                {
                    if (oratore.Mail != null && oratore.Mail.Length > 0)
                    {
                        elenco += (oratore.OrId + "-fake;" + oratore.Mail) + ";" + oratore.Nominativo + ";" + oratore.UserName + ";" + oratore.StrongPassword + "\n";
                    }
                }
                Console.Write(elenco);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// For each speaker returned by ListaOratoriZero, random codes are drawn in the range until
        /// EsisteCodice reports an unused one. Each speaker is then updated in its own write
        /// transaction, and the count of updated speakers is shown.
        /// </summary>
        private void Handle_ClickedSanaCodici(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                var listaOratori = App.realmDataStore.ListaOratoriZero();
                var numOratori = 0;
                foreach (var oratore in listaOratori)
                {
                    bool esiste = true;
                    int codice = 0;
                    while (esiste)
                    {
                        codice = new Random(DateTime.Now.Millisecond).Next(123456789, 987654321);

                        esiste = App.realmDataStore.EsisteCodice(codice);
                    }

                    var transaction = App.realmDataStore.vRealmDb.BeginWrite();
                    var sUser = oratore.UserNameOld.Split('-');
                    oratore.Codice = codice;
                    oratore.DataUltimoLogin = DateTimeOffset.Now.AddYears(-19);

                    transaction.Commit();
                    numOratori++;
                }

                DisplayAlert("SanaCodici", numOratori.ToString() + " codici sanati", "Ok");
            }
            catch (Exception ex)
            {
            }
        }

        private void Handle_OscuraCodici(object sender, EventArgs e)
        {
            Handle_OscuraRipristinaCodici(sender, e, true);
        }

        private void Handle_RipristinaCodici(object sender, EventArgs e)
        {
            Handle_OscuraRipristinaCodici(sender, e, false);
        }

        private void Handle_OscuraRipristinaCodici(object sender, EventArgs e, bool oscura)
        {
            Button button = (Button)sender;
            try
            {
                var listaOratori = App.realmDataStore.ListaOratori();
                var numLetti = 0;
                var numOratori = 0;
                foreach (var oratore in listaOratori)
                {
                    numLetti++;
                }
                DisplayAlert("Handle_OscuraRipristinaCodici", numOratori.ToString() + " codici " + (oscura ? "oscurati" : "ripristinati"), "Ok");
            }
            catch (Exception ex)
            {
            }
        }

        private void Handle_Refresh(object sender, EventArgs e)
        {
            // Refreshes the open Realm instance so it sees the latest committed data.
            App.realmDataStore.vRealmDb.Refresh();
        }

        /// <summary>
        /// Accepts "hash-circuit" or "hash-circuit-test". The "test" suffix sets Settings.IsTest
        /// and is removed, so "12345-AB-test" logs in to hash 12345 and circuit "AB" in test mode.
        /// A non-numeric hash leaves 0, and any other number of parts shows the invalid-code alert.
        /// </summary>
        async void Handle_ClickedAccedi(object sender, EventArgs e)
        {
            App.Admin = false;
            App.Collaboratore = false;

            IsBusy = true;
            IsAccedi = false;

            int hash = 0;
            string[] values = (EntryCodice.Text ?? "").Split('-');
            Settings.IsTest = false;
            if (values.Length == 3)
            {
                if (values[2] == "test")
                {
                    Settings.IsTest = true;
                    var codiceSenzaTest = values[0] + "-" + values[1];
                    values = codiceSenzaTest.Split('-');
                }
            }
            if (values.Length == 2)
            {
                try
                {
                    hash = int.Parse(values[0]);
                }
                catch (Exception ex)
                {
                }


                App.Hash = hash;
                App.Password = EntryPwd.Text;
                App.CodCircoscrizione = values[1];
                await PopupNavigation.Instance.PushAsync(new DownloadView("Caricamento dati...", false), true);
                // The outcome is not returned here; it arrives through the LoadRealmCheck,
                // LoadRealmNOConnect or CheckVersion messages.
                await App.realmDataStore.LoadRealmAsync(true);
            }
            else
            {
                IsBusy = false;
                IsAccedi = true;
                await DisplayAlert("Codice/Password non validi", "Il codice digitato non corrisponde ad un oratore presente sul sistema oppure la password è errata. Controllare i dati inseriti", "Ok");
                Oratore = null;
                OneSignal.Current.DeleteTag("UserName");
                OneSignal.Current.DeleteTag("Name");
                OneSignal.Current.DeleteTag("Role");
                OneSignal.Current.DeleteTag("CiId");
                IsConnect = false;
                IsDisconnect = !IsConnect;
                OnPropertyChanged("Oratore");
            }
        }

        /// <summary>
        /// Logout blanks the stored code and password, resets the page and App-wide state and
        /// removes the push tags. It then sends OratoriRenderExit and LoadRealmKO, so subscribed
        /// pages such as DiscorsoView empty their lists before the data store logs out.
        /// </summary>
        async void Handle_ClickedEsci(object sender, EventArgs e)
        {
            Application.Current.Properties["CODICE"] = "";
            Application.Current.Properties["PASSWORD"] = "";
            await Application.Current.SavePropertiesAsync();
            IsConnect = false;
            IsDisconnect = !IsConnect;
            IsAccedi = true;
            IsCoordinatore = false;
            IsViewCollaboratore = false;
            IsSuperAdmin = false;
            IsOratore = false;
            Oratore = null;
            OnPropertyChanged("Oratore");
            App.OrId = null;
            App.Admin = false;
            App.Collaboratore = false;
            App.Congregazione = null;
            App.Oratore = null;
            App.Circoscrizione = null;
            OneSignal.Current.DeleteTag("UserName");
            OneSignal.Current.DeleteTag("Name");
            OneSignal.Current.DeleteTag("Role");
            OneSignal.Current.DeleteTag("CiId");


            MessagingCenter.Send<string>("OratoriRenderExit", "OratoriRenderExit");
            MessagingCenter.Send<RealmDataStore>(App.realmDataStore, "LoadRealmKO");

            App.realmDataStore.LogOut();


        }

        /// <summary>
        /// A focused picker with items but no selection selects its first item, which also raises
        /// its selection-changed handler.
        /// </summary>
        void Handle_Focused(object sender, FocusEventArgs e)
        {
            var picker = sender as Picker;
            if (picker.SelectedIndex < 0 && picker.ItemsSource != null && picker.ItemsSource.Count > 0)
            {
                picker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Picking a speaker fills the login fields with that speaker's UserName and StrongPassword
        /// and sets NoPrivacy, so the next login skips the privacy prompt and AggiornaLogin.
        /// </summary>
        void Handle_OratSelectedIndexChanged(object sender, EventArgs e)
        {
            if ((sender as Picker).SelectedItem != null)
            {
                Oratore = (sender as Picker).SelectedItem as Oratore;
                EntryCodice.Text = Oratore.UserName;
                EntryPwd.Text = Oratore.StrongPassword;
                NoPrivacy = true;
            }
        }

        /// <summary>
        /// The collaborator login uses the code shown in EntryCollaboratore and one fixed password
        /// text for every collaborator.
        /// </summary>
        async void Handle_Tapped(object sender, EventArgs e)
        {
            var actionSheet = await DisplayActionSheet("Codice Accesso Collaboratore", "Annulla", null, "Copia Credenziali di Accesso", "Genera Promemoria Credenziali di Accesso");
            if (actionSheet == "Copia Credenziali di Accesso")
            {
                await Clipboard.SetTextAsync("User: " + EntryCollaboratore.Text + "\nPassword: COLLABORATORE_PASSWORD");
            }
            else if (actionSheet == "Genera Promemoria Credenziali di Accesso")
            {
                GeneraCredenziali();
            }

        }

        /// <summary>
        /// The credentials PDF is requested only while connected; offline the choice does nothing.
        /// The fields match those the speaker version sends, with "Collaboratore" as the name.
        /// </summary>
        async void GeneraCredenziali()
        {
            if (App.realmDataStore.IsConnect)
            {
                await PopupNavigation.Instance.PushAsync(new LoadingView(true), true);

                await App.TalkPdfService(new Dictionary<string, string>
                { { "Oratore", "Collaboratore" }, { "User", EntryCollaboratore.Text }, { "Password", "COLLABORATORE_PASSWORD" }, { "document", Settings.TALK_ACCOUNT_PDF_NAME },
                    { "readonly", "y" },  {"Congregazione", App.Congregazione.Nome } },
                Settings.TALK_DOCUMENT_PDF_SERVICE, Settings.TALK_ACCOUNT_PDF_NAME );
            }
        }

        void Handle_TappedPrivacy(object sender, EventArgs e)
        {
            Navigation.PushAsync(new PrivacyView());
        }
    }


}
