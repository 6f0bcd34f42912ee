/*
 * Shows the Realm store's congregations as a list page whose bindable flags drive the XAML, with
 * this page as its own BindingContext. The constructor subscribes to the "LoadRealmOK" and
 * "LoadRealmKO" messages from RealmDataStore. On OK it recomputes the flags from App state and
 * reloads the list unless the user is a Collaboratore; on KO it clears the list. A selection
 * either pushes an OratoreView or goes to a caller-supplied ItemSelected callback, and is only
 * accepted for privileged users or the user's own congregation. Other handlers open a maps app,
 * refresh by re-sending the OK message, build key=value parameters for a PDF service, and start a
 * new congregation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Realms;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Talk.Models;
using Talk.Services;
using Talk.Utils;
using Xamarin.Forms;
using static Talk.Views.NuovoOratoreView;

namespace Talk.Views
{
    public partial class CongregazioneView : ContentPage
    {
        /// <summary>
        /// When set, a permitted selection is passed to this callback instead of pushing
        /// OratoreView; NuovaSelected likewise replaces pushing NuovaCongregazioneView.
        /// </summary>
        public Action<Congregazione> ItemSelected { get; set; }
        public Action NuovaSelected { get; set; }
        bool _isDevelop, _isRefreshing, _isElenco, _isAdmin;

        /// <summary>
        /// Each flag setter raises OnPropertyChanged so XAML bindings against this page refresh.
        /// </summary>
        public bool IsDevelop
        {
            get { return _isDevelop; }
            set
            {
                _isDevelop = value;
                OnPropertyChanged("IsDevelop");
            }
        }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public bool IsElenco
        {
            get { return _isElenco; }
            set
            {
                _isElenco = value;
                OnPropertyChanged("IsElenco");
            }
        }
        public bool IsAdmin
        {
            get { return _isAdmin; }
            set
            {
                _isAdmin = value;
                OnPropertyChanged("IsAdmin");
            }
        }

        /// <summary>
        /// Unlike the other flags this setter does not notify, so code that sets it calls
        /// OnPropertyChanged("IsCoordinatore") itself.
        /// </summary>
        public bool IsCoordinatore { get; set; }

        public CongregazioneView()
        {
            IsDevelop = false;
            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against this page's
            // properties.
            BindingContext = this;

            // The handler runs each time the store publishes "LoadRealmOK", including when
            // RefreshCommand re-sends it.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmOK", (item) =>
            {
                IsElenco = !App.Collaboratore;
                IsAdmin = App.Admin;
                // True for admins, or when the current speaker is a coordinator or assistant; a
                // null Oratore gives false unless App.Admin is set.
                IsCoordinatore = App.Admin || (App.Oratore != null && (App.Oratore.IsCoordinatore || App.Oratore.IsAssistente));
                OnPropertyChanged("IsCoordinatore");

                if (App.Circoscrizione != null)
                {
                    LabelTitolo.Text = App.Circoscrizione.Nome;
                    Title = App.Circoscrizione.Nome;
                }

                // Collaborators get the title and flags but no list reload, and IsElenco is false
                // for them.
                if (App.Collaboratore)
                {
                    return;
                }


                ListaCongregazioni.ItemsSource = App.realmDataStore.ListaCongregazioni();

            });

            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmKO", (item) =>
            {
                IsElenco = false;
                IsCoordinatore = false;
                OnPropertyChanged("IsCoordinatore");
                // A failed load hides the list and removes coordinator rights until the next
                // successful load.
                ListaCongregazioni.ItemsSource = null;
            });
        }

        void DetailClick(object sender, EventArgs args)
        {
            // Setting SelectedItem raises OnItemSelected, so the detail button goes through the
            // same permission check as tapping a row.
            ListaCongregazioni.SelectedItem = (sender as Button).CommandParameter as Congregazione;
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Null arrives whenever the selection is cleared below, so it is ignored rather than
            // treated as a choice.
            if (args.SelectedItem != null)
            {
                Congregazione congregazione = (Congregazione)args.SelectedItem;
                // Access rule: admin, coordinator, assistant, or a congregation whose CoId matches
                // the speaker's own; anything else just resets the selection.
                if (App.Admin || App.Oratore.IsCoordinatore || App.Oratore.IsAssistente || congregazione.CoId == App.Oratore.Congregazione.CoId)
                {

                    if (ItemSelected == null)
                    {
                        // After navigation the selection is cleared only on tablets; on other
                        // idioms the row stays selected.
                        await Navigation.PushAsync(new OratoreView(congregazione));

                        //Deselect Item
                        if (Device.Idiom == TargetIdiom.Tablet)
                        {
                            ListaCongregazioni.SelectedItem = null;
                        }
                    }
                    else
                    {
                        ItemSelected(congregazione);
                    }
                    //Deselect Item
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        ListaCongregazioni.SelectedItem = null;
                    }
                }
                else
                {
                    ListaCongregazioni.SelectedItem = null;
                }
            }
        }

        protected async void MapsClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {                
                // CommandParameter holds the destination text appended to the daddr query; null or
                // empty shows an alert instead.
                if (button.CommandParameter == null || button.CommandParameter.ToString().Length == 0)
                {
                    await DisplayAlert("Posizione", "Coordinate non impostate per la Congregazione", "Ok");
                    return;
                }
                List<string> buttonList = new List<string>();
                buttonList.Add("Apri con Mappe");
                buttonList.Add("Apri con Google Maps");

                // On iOS with Google Maps available the user picks an app from an action sheet; on
                // iOS without it Apple Maps opens directly; other platforms open the Google Maps
                // URL.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (DependencyService.Get<Interfaces.IMapService>().HasGoogleMapAvailable())
                    {
                        string action = await DisplayActionSheet("Scegli opzione", "Annulla", null, buttonList.ToArray());
                        switch (action)
                        {
                            case "Annulla":
                                // Cancelling opens nothing, and any other sheet result matches no
                                // case and also opens nothing.
                                return;                          
                            case "Apri con Google Maps":
                                Device.OpenUri(new Uri("http://maps.google.com/?daddr=" + button.CommandParameter.ToString()));
                                break;
                            case "Apri con Mappe":
                                Device.OpenUri(new Uri("http://maps.apple.com/?daddr=" + button.CommandParameter.ToString()));
                                break;
                        }
                    } else { 
                        Device.OpenUri(new Uri("http://maps.apple.com/?daddr=" + button.CommandParameter.ToString()));
                    }
                }
                else
                {
                    Device.OpenUri(new Uri("http://maps.google.com/?daddr=" + button.CommandParameter.ToString()));
                }
                
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The getter builds a new Command on each read; it runs synchronously and re-sends
        /// "LoadRealmOK" only when vRealmDb is not null.
        /// </summary>
        public ICommand RefreshCommand => new Command(() =>
        {
            IsRefreshing = true;
            if (App.realmDataStore.vRealmDb != null)
            {
                MessagingCenter.Send<RealmDataStore>(App.realmDataStore, "LoadRealmOK");
            }
            IsRefreshing = false;
        });

        async void Handle_Elenco(object sender, EventArgs e)
        {
           
            await PopupNavigation.Instance.PushAsync(new LoadingView(true), true);
            IQueryable<Congregazione> listaCongregazioni = App.realmDataStore.ListaCongregazioni();
            // dIndex numbers header blocks across all congregations; a header and the speakers
            // under it share one dIndex.
            int dIndex = 0;
            string description = "";
            string parte = "";
            foreach (Congregazione congregazione in listaCongregazioni)
            {
                List<Oratore> oratori = App.realmDataStore.ListaOratoriCongregazioneInUscita(null, congregazione, null);
                // The header gets " (1/2)" when there are more than ten speakers; for example 12
                // speakers give header 0 " (1/2)", speakers 0 to 9 at dIndex 0, header 1 " (2/2)",
                // speakers 0 to 1 at dIndex 1, and the next congregation starts at dIndex 2.
                parte = congregazione.ToModel(dIndex, oratori.Count > 10 ? " (1/2)" : "");
                Console.Write(parte + "\n");
                // The parts are concatenated into one string that is later split on ';' and '=',
                // so it is parsed as key=value pairs.
                description += parte;
                int orIndex = 0;
                foreach (Oratore oratore in oratori)
                {
                    // After every tenth speaker a new header block marked " (2/2)" is emitted and
                    // speaker numbering restarts at 0, so a twenty-first speaker starts a third
                    // block, also marked " (2/2)".
                    if(orIndex == 10){
                        dIndex++;
                        orIndex = 0;
                        parte = congregazione.ToModel(dIndex, " (2/2)");
                        description += parte;                        
                    }
                    parte = oratore.ToModel(dIndex, orIndex);
                    Console.Write(parte + "\n");
                    description += parte;
                    orIndex++;
                }
                dIndex++;
            }
            Dictionary<string, string> parametri = new Dictionary<string, string>();                   
            parametri.Add("document", Settings.TALK_LIST_PDF_NAME);
            parametri.Add("readonly", "s");
            parametri.Add("Circoscrizione", App.Circoscrizione.Nome);
            parametri.Add("Data", "Aggiornato al " + DateTime.Now.ToShortDateString());
            // Each ';'-separated piece becomes a dictionary key; a piece without exactly one '='
            // gets an empty value, and Dictionary.Add throws if a key repeats, including an empty
            // key from two empty pieces.
            foreach (string coppia in description.Split(';'))
            {
                string[] parti = coppia.Split('=');
                string chiave = parti[0];
                string valore = parti.Length == 2 ? parti[1] : "";
                parametri.Add(chiave, valore);
            }                   
            // The fixed document, readonly, circuit name and date entries are sent together with
            // the generated pairs.
            await App.TalkPdfService(parametri, Settings.TALK_DOCUMENT_PDF_SERVICE, Settings.TALK_LIST_PDF_NAME);
        }

        async private void Handle_Clicked(object sender, EventArgs e)
        {
            // Without a callback the page pushes a blank NuovaCongregazioneView.
            if (NuovaSelected == null)
            {
                await Navigation.PushAsync(new NuovaCongregazioneView(null));
            } else
            {
                NuovaSelected.Invoke();
            }
        }
    }
}
