/*
 * A Xamarin.Forms page that lists speakers (Oratore) in one of three modes chosen by the
 * constructor: all speakers, the speakers of one congregation, or the speakers of one talk. The
 * constructor picks one of three ListView instances, fills it from App.realmDataStore, and
 * subscribes to "LoadRealmOK" and "LoadRealmKO" so the list reloads or clears when those messages
 * arrive. RefreshCommand sends "LoadRealmOK" itself to trigger the same reload. Selecting a row
 * either pushes a DiscorsoView or calls the ItemSelected callback. In congregation mode the page
 * also saves congregation details, switches between active and hidden speakers, and deletes the
 * congregation after two confirmations.
 */
using Realms;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Talk.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Talk.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Plugin.Calendars;
using Command = Xamarin.Forms.Command;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OratoreView : ContentPage
    {
        /// <summary>
        /// When set, a permitted selection is handed to this callback instead of pushing a
        /// DiscorsoView.
        /// </summary>
        public Action<Oratore> ItemSelected { get; set; }
        public Congregazione Congregazione { get; set; }
        public bool IsAdmin { get; set; }
        private bool _isDevelop;
        public bool IsDevelop
        {
            get { return this._isDevelop; }
            set
            {
                this._isDevelop = value;
                OnPropertyChanged(nameof(IsDevelop));
            }
        }
        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get { return this._isRefreshing; }
            set
            {
                this._isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }
        private bool _isSave;
        public bool IsSave
        {
            get { return this._isSave; }
            set
            {
                this._isSave = value;
                OnPropertyChanged(nameof(IsSave));
            }
        }
        /// <summary>
        /// Also serves as the toggle state: Handle_OratoriEliminati compares its exact text to
        /// choose the list, so both literals must change together. With a plain setter it only
        /// reaches the view through explicit OnPropertyChanged calls.
        /// </summary>
        public string TestoEliminati { get; set; }
        public bool IsShortListSel { get; set; }
        public bool IsShortListNotSel { get; set; }
        public bool IsLongList { get; set; }
        public bool IsCoordinatore { get; set; }
        public bool IsNotCoordinatore { get; set; }
        public bool IsAttivi { get; set; }
        public bool IsNascosti { get; set; }
        public ListView ListaOratori { get; set; }

        public OratoreView() : this(null, null)
        {

        }

        public OratoreView(Congregazione congregazione) : this(congregazione, null) { }

        public OratoreView(Congregazione congregazione, Discorso discorso)
        {
            InitializeComponent();

            // Title picks the congregation name when congregazione is set, else "Oratori Schema"
            // plus the talk number when only discorso is set; with both null it is "Oratori". If
            // both are passed, congregazione wins here and in every list choice below.
            Title = (congregazione == null && discorso == null) ? "Oratori" : ((congregazione != null) ? congregazione.Nome : "Oratori Schema" + discorso.Numero);
            Congregazione = congregazione;
            IsAdmin = App.Admin;
            // True for the admin, for the congregation's coordinator (matched by OrId), for an
            // assistant viewing their own congregation (matched by CoId), or, with no
            // congregation, for any coordinator or assistant.
            IsCoordinatore = (App.Admin || (Congregazione != null && App.OrId != null && Congregazione.Coordinatore != null && App.OrId.Equals(Congregazione.Coordinatore.OrId)) || (Congregazione != null && App.Oratore.IsAssistente && Congregazione.CoId == App.Oratore.Congregazione.CoId) || (Congregazione == null && App.Oratore != null && (App.Oratore.IsCoordinatore || App.Oratore.IsAssistente)));
            IsNotCoordinatore = (!IsCoordinatore);
            IsDevelop = false;
            IsLongList = (congregazione == null && discorso == null);
            IsShortListSel = (congregazione != null);
            // If both arguments are passed, IsShortListSel and IsShortListNotSel are both true.
            IsShortListNotSel = (discorso != null);
            TestoEliminati = "Mostra oratori nascosti";
            IsAttivi = true;
            IsNascosti = (!IsAttivi);

            // The page binds to itself, so the Is* flags and TestoEliminati drive the bindings
            // directly; only properties that raise OnPropertyChanged update the view after
            // construction.
            BindingContext = this;
            // The save toolbar item starts hidden and only reappears once Handle_CongChanged sees
            // a non-empty name.
            IsSave = false;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }
            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }

            // Three ListView instances are built in InitializeComponent; ListaOratori points at the
            // one matching the page mode, and all later code works only through this reference.
            if (IsLongList) ListaOratori = ListaOratoriLong;
            else if (IsShortListSel) ListaOratori = ListaOratoriShortSel;
            else ListaOratori = ListaOratoriShortNotSel;

            // In the long-list mode nothing is loaded here; the list stays empty until a
            // "LoadRealmOK" message, a cleared search box or a search fills it.
            if(congregazione != null) ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriCongregazione(congregazione);
            else if (discorso != null) ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriDiscorso(discorso);

            // The handler uses the constructor arguments captured by the lambda, not the
            // Congregazione property. When App.Collaboratore is set it leaves the current list
            // untouched.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmOK", ((item) =>
            {
                if (App.Collaboratore) return;

                if (congregazione != null) ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriCongregazione(congregazione);
                else if (discorso != null) ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriDiscorso(discorso);
                else ListaOratori.ItemsSource = App.realmDataStore.ListaOratori();
            }), null);

            // A failed load clears whichever list is active, in every mode.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmKO", ((item) =>
            {
                ListaOratori.ItemsSource = null;
            }), null);
        }

        /// <summary>
        /// Setting SelectedItem from the button's parameter makes the list report a selection, just
        /// like tapping the row.
        /// </summary>
        private void DetailClick(object sender, EventArgs args)
        {
            ListaOratori.SelectedItem = ((sender as Button).CommandParameter as Oratore);
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {

            // Selections act only in the long and congregation modes. In talk-only mode every
            // selection is cleared at once. Clearing raises the event again with null, which lands
            // in the else branch and does nothing more.
            if (args.SelectedItem != null && (IsShortListSel || IsLongList))
            {
                var oratore = (Oratore)args.SelectedItem;

                // Apart from admins, coordinators and assistants, a user can only open their own
                // record. Other rows just get deselected on phones.
                if (App.Admin || App.Oratore.IsCoordinatore || App.Oratore.IsAssistente || oratore.OrId == App.Oratore.OrId)
                {
                    if (ItemSelected == null) { 
                        await Navigation.PushAsync(new DiscorsoView(oratore)); 
                    }
                    else
                    {
                        ItemSelected(oratore);
                        if(Device.Idiom == TargetIdiom.Phone)
                        {
                            ListaOratori.SelectedItem = null;
                        }
                    }
                }
                
                // On phones the selection is always cleared so the same row can be tapped again;
                // on other idioms the row stays selected.
                if (Device.Idiom == TargetIdiom.Phone)
                {
                    ListaOratori.SelectedItem = null;
                }
            }
            else
                ListaOratori.SelectedItem = null;
        }
        

        public ICommand SearchCommand
        {
            get
            {
                // The command is built once and cached. Results replace the active list regardless
                // of page mode, and only when a user id is known and the user is not a
                // collaborator.
                return _searchCommand ?? (_searchCommand = new Xamarin.Forms.Command<string>(
                (searchText) =>
                {
                    if(App.OrId != null && !App.Collaboratore) ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriSearch(searchText);
                    return;
                }
                ));
            }
        }
        
        private ICommand _searchCommand;
        void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // Emptying the box restores the full speaker list, even in congregation or talk mode.
            // Non-empty text does not search here; searching happens only through SearchCommand.
            if (e.NewTextValue == null || e.NewTextValue.Length == 0)
            {
                if (App.OrId != null && !App.Collaboratore) ListaOratori.ItemsSource = App.realmDataStore.ListaOratori();
            }
        }

        void Handle_CongChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // The paired checks below keep MenuSalva from being added twice or removed when
            // absent.
            IsSave = (EntryNome.Text != null && EntryNome.Text.Length > 0);
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }
            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }

        void Handle_SalvaClicked(object sender, EventArgs e)
        {

            // Receives the raw entry texts. On success the list is reloaded and the title re-read
            // from Congregazione.Nome after the update. The alerts are not awaited.
            if (App.realmDataStore.AggiornaCongregazione(Congregazione, EntryNome.Text, EntryIndirizzo.Text, EntryGiorno.Text, EntryOra.Text, EntryVideo.Text))
            {
                ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriCongregazione(Congregazione);
                Title = Congregazione.Nome;
                DisplayAlert("Congregazione " + Congregazione.Nome, "Dati salvati con successo", "OK");
            }
            else 
            {
                DisplayAlert("Congregazione " + Congregazione.Nome, "Errore nel salvataggio dei dati", "OK");
            }
            // The save item is hidden after either outcome, so retrying a failed save needs
            // another edit of the name entry.
            IsSave = false;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }
            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }

        protected void TelClick(object sender, EventArgs e)
        {
            // The cast sits outside the try. A missing parameter or a device without a dialer
            // throws inside it and shows the alert instead.
            Button button = (Button)sender;
            try
            {
                PhoneDialer.Open(button.CommandParameter.ToString());
            }
            catch (Exception)
            {
                DisplayAlert("Telefono", "Chiamata non disponibile", "OK");
            }
        }
        protected void MailClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                string address = button.CommandParameter.ToString();
                // The parameter is the e-mail address; failures to open a mail client are ignored
                // silently.
                Device.OpenUri(new Uri("mailto:" + address));
            }
            catch (Exception)
            {
            }
        }

        void Handle_AggiungiOratore(object sender, EventArgs e)
        {
            // Congregazione is null in the long and talk modes, so the new page then receives
            // null.
            Navigation.PushAsync(new NuovoOratoreView(Congregazione));
        }

        public ICommand RefreshCommand
        {
            get
            {
                // A new Command is created on every get. MessagingCenter.Send runs subscribers
                // synchronously, so the reload happens between the two IsRefreshing assignments.
                // The message reaches every "LoadRealmOK" subscriber, not only this page.
                return new Command(() =>
                {
                    IsRefreshing = true;

                    if (App.realmDataStore.vRealmDb != null) MessagingCenter.Send(App.realmDataStore, "LoadRealmOK");

                    IsRefreshing = false;
                });
            }
        }

        private void Handle_GPS(object sender, EventArgs e)
        {
            Navigation.PushAsync(new NuovaCongregazioneView(Congregazione));
        }

        private async void Handle_Video(object sender, EventArgs e)
        {
            // The check, the copy and the opening all use the entry text, so an unsaved edit is
            // copied and opened as shown.
            if(EntryVideo.Text == null || EntryVideo.Text.Length == 0)
            {
                await DisplayAlert("Collegamento Video", "Link non impostato", "OK");
                return;
            }

            string action = await DisplayActionSheet("Collegamento Video", "Annulla", null, new string[] { "Copia il link", "Apri direttamente il link" });

            // The action is null when the sheet is dismissed. Choosing "Annulla" matches neither
            // branch below, so both cases do nothing.
            if (action == null) return;

            if (action.Equals("Copia il link"))
            {
                await Clipboard.SetTextAsync(EntryVideo.Text);
            }
            else if (action.Equals("Apri direttamente il link"))
            {
                // TryOpenAsync returns false when nothing can open the link; that result is
                // ignored.
                await Launcher.TryOpenAsync(EntryVideo.Text);
            }
        }

        private void Handle_OratoriEliminati(object sender, EventArgs e)
        {
            // Both branches load by the Congregazione property, so the toggle only makes sense in
            // congregation mode.
            if (TestoEliminati.Equals("Mostra oratori nascosti"))
            {
                IsAttivi = false;
                ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriEliminatiCongregazione(Congregazione);
                TestoEliminati = "Mostra oratori attivi";
            }
            else
            {
                IsAttivi = true;
                ListaOratori.ItemsSource = App.realmDataStore.ListaOratoriCongregazione(Congregazione);
                TestoEliminati = "Mostra oratori nascosti";
            }
            IsNascosti = (!IsAttivi);
            // These properties have plain setters, so the view learns of the new values only
            // through these explicit notifications.
            OnPropertyChanged("IsAttivi");
            OnPropertyChanged("IsNascosti");
            OnPropertyChanged("TestoEliminati");
        }

        private async void Handle_EliminaCongregazione(object sender, EventArgs e)
        {
            // Deleting the signed-in speaker's own congregation is refused, compared by CoId.
            if (App.Oratore.Congregazione.CoId == Congregazione.CoId)
            {
                await DisplayAlert("ATTENZIONE", "Non è possibile eliminare la congregazione a cui appartiene l'Admin dell'App. Effettuare prima uno spostamento dell'Admin in altra congregazione.", "Chiudi");
                return;
            }

            if (await DisplayAlert("ATTENZIONE", "Eliminare la congregazione " + Congregazione.Nome + "? Saranno eliminati tutti gli oratori associati e i programmi dei discorsi. Se necessario, spostare prima gli oratori nelle altre congregazione prima di procedere.", "Elimina", "Annulla"))
            {
                if (await DisplayAlert("ATTENZIONE", "ULTIMA CONFERMA: Eliminare la congregazione " + Congregazione.Nome + "?", "Elimina", "Annulla"))
                {
                    // The store call's outcome is not checked before the page is popped. Only on
                    // tablets is "SvuotaCongregazione" then broadcast, with a string as sender.
                    App.realmDataStore.EliminaCongregazione(Congregazione);
                    await Navigation.PopAsync();
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        MessagingCenter.Send("SvuotaCongregazione", "SvuotaCongregazione");
                    }
                }
            }
        }
    }
}
