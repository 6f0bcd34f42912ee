/*
 * Lets the user pick a speaker from the list that App.realmDataStore.ListaOratoreData builds from
 * the talk, the date, the home and destination congregations and the state of two switches. The
 * search bar narrows that list by up to three words. The availability and reserve switches flip
 * each other, and the NoToggle flag keeps those nested changes from reloading the list twice. A
 * tap checks the unavailability flags, then posts the chosen speaker, song, congregation or blank
 * messages through MessagingCenter and closes the page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Realms;
using Talk.Models;
using Talk.Models.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Talk.Models.Helper.MsgHelper;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelezionaOratore : ContentPage
    {
        public Congregazione CongregazioneAppartenenza { get; set; }
        public Oratore Oratore { get; set; }
        public Discorso Discorso { get; set; }
        public bool IsFilter { get; set; }
        public bool IsNotFilter { get; set; }
        /// <summary>
        /// Guard that Handle_ToggledRiserva and Handle_ToggledDisponibili hold while they set the
        /// other switch in code.
        /// </summary>
        public bool NoToggle { get; set; }
        public string Filtri { get; set; }
        private bool _isDevelop;
        /// <summary>
        /// Unlike the other bound properties, this one raises PropertyChanged, so it can change
        /// after binding.
        /// </summary>
        public bool IsDevelop
        {
            set
            {
                _isDevelop = value;
                OnPropertyChanged("IsDevelop");
            }
            get
            {
                return _isDevelop;
            }
        }
        Congregazione congregazioneArrivo;
        DateTime Data;
        AppuntamentoView appuntamentoView;


        public SelezionaOratore()
        {
            InitializeComponent();
            this.BindingContext = this;
            IsDevelop = false;
        }

        private ICommand _searchCommand;
        public ICommand SearchCommand
        {
            get
            {
                // Created once on first read; the command parameter is the current search text.
                return _searchCommand ?? (_searchCommand = new Command<string>(filtro => SearchQuery(filtro)));
            }
        }

        private void SearchQuery(string filtro)
        {
            // Each of the first three words must appear in the surname or the first name, ignoring
            // case and order: "ma ro" matches Mario Rossi. A missing word becomes "", and
            // Contains("") is true, so "rossi" alone tests only one word in effect; words after
            // the third are ignored.
            string[] parole = filtro.Split(' ');
            string parola1 = parole.Length > 0 ? parole[0] : "";
            string parola2 = parole.Length > 1 ? parole[1] : "";
            string parola3 = parole.Length > 2 ? parole[2] : "";

            // The full list is fetched again on each search, so the availability switch always
            // applies.
            List<OratoreData> listaReale = App.realmDataStore.ListaOratoreData(Discorso, Data, CongregazioneAppartenenza, congregazioneArrivo, SwitchDisp.IsToggled);
            List<OratoreData> listaFiltrata = new List<OratoreData>();

            foreach (OratoreData oratoreData in listaReale)
            {
                if (oratoreData.Oratore.Cognome.Contains(parola1, StringComparison.OrdinalIgnoreCase) || oratoreData.Oratore.Nome.Contains(parola1, StringComparison.OrdinalIgnoreCase))
                {
                    if (oratoreData.Oratore.Cognome.Contains(parola2, StringComparison.OrdinalIgnoreCase) || oratoreData.Oratore.Nome.Contains(parola2, StringComparison.OrdinalIgnoreCase))
                    {
                        if (oratoreData.Oratore.Cognome.Contains(parola3, StringComparison.OrdinalIgnoreCase) || oratoreData.Oratore.Nome.Contains(parola3, StringComparison.OrdinalIgnoreCase))
                        {
                            listaFiltrata.Add(oratoreData);
                        }
                    }
                }
            }

            ListaOratori.ItemsSource = listaFiltrata;
        }

        void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // Text that is not empty is filtered through SearchCommand; this handler only restores
            // the full list when the text is cleared, and only when App.OrId is set and
            // App.Collaboratore is false.
            if (e.NewTextValue == null || e.NewTextValue.Length == 0)
            {
                if (App.OrId != null && !App.Collaboratore)
                {
                    ListaOratori.ItemsSource = App.realmDataStore.ListaOratoreData(Discorso, Data, CongregazioneAppartenenza, congregazioneArrivo, SwitchDisp.IsToggled);
                }
            }
        }

        async void Handle_Clicked(object sender, EventArgs e)
        {
            // The note text travels in the button's CommandParameter.
            var testo = (sender as Button).CommandParameter as string;
            await DisplayAlert("Note", testo, "Ok");
        }

        public SelezionaOratore(AppuntamentoView appuntamentoView, DateTime data, Congregazione congregazioneApp, Congregazione congregazioneArr, Discorso discorso)
        {
            CongregazioneAppartenenza = congregazioneApp;
            congregazioneArrivo = congregazioneArr;
            Data = data;
            this.appuntamentoView = appuntamentoView;
            Discorso = discorso;
            NoToggle = false;
            IsDevelop = false;
            // These properties raise no change notification, so they must be set before
            // BindingContext is assigned below. With both a congregation and a talk, Filtri
            // becomes "Congregazione " + name + ", " + talk title.
            IsFilter = CongregazioneAppartenenza != null || Discorso != null;
            IsNotFilter = !IsFilter;
            if (IsFilter)
            {
                if (CongregazioneAppartenenza != null && Discorso != null)
                {
                    Filtri = "Congregazione " + CongregazioneAppartenenza.Nome + ", " + Discorso.TitleDescr;
                }
                else if (CongregazioneAppartenenza != null)
                {
                    Filtri = "Congregazione " + CongregazioneAppartenenza.Nome;
                }
                else if (Discorso != null)
                {
                    Filtri = Discorso.TitleDescr;
                }
            }
            InitializeComponent();
            this.BindingContext = this;
            // The first load passes true for availability, whatever the switch shows.
            ListaOratori.ItemsSource = App.realmDataStore.ListaOratoreData(Discorso, Data, CongregazioneAppartenenza, congregazioneArrivo, true);
        }

        void Handle_ToggledRiserva(object sender, Xamarin.Forms.ToggledEventArgs e)
        {
            // Setting SwitchDisp below fires Handle_ToggledDisponibili; the flag makes that nested
            // call return at once.
            if (NoToggle) return;
            NoToggle = true;

            if (SwitchRiserva.IsToggled)
            {
                // Turning reserve on clears the search, turns availability off and loads the list
                // with the extra true argument.
                SearchBar.Text = null;
                SwitchDisp.IsToggled = false;
                ListaOratori.ItemsSource = App.realmDataStore.ListaOratoreData(Discorso, Data, CongregazioneAppartenenza, congregazioneArrivo, SwitchDisp.IsToggled, true);
            }
            else
            {
                // Turning reserve off turns availability back on.
                SwitchDisp.IsToggled = true;
                ListaOratori.ItemsSource = App.realmDataStore.ListaOratoreData(Discorso, Data, CongregazioneAppartenenza, congregazioneArrivo, SwitchDisp.IsToggled);
            }

            NoToggle = false;
        }

        void Handle_ToggledDisponibili(object sender, Xamarin.Forms.ToggledEventArgs e)
        {
            if (NoToggle) return;
            NoToggle = true;

            // With search text present, the search is rerun so the new switch state applies to the
            // filtered list.
            if (SearchBar.Text != null && SearchBar.Text.Length > 0)
            {
                SwitchRiserva.IsToggled = false;
                SearchQuery(SearchBar.Text);
            }
            else
            {
                SwitchRiserva.IsToggled = false;
                ListaOratori.ItemsSource = App.realmDataStore.ListaOratoreData(Discorso, Data, CongregazioneAppartenenza, congregazioneArrivo, SwitchDisp.IsToggled);
            }

            NoToggle = false;
        }

        async void Handle_ItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            OratoreData oratoreData = e.SelectedItem as OratoreData;

            // IndisponibileSecco blocks the choice outright; other unavailability only asks for
            // confirmation.
            if (oratoreData.Indisponibile)
            {
                if (oratoreData.IndisponibileSecco)
                {
                    await DisplayAlert("Attenzione", "Non è possibile selezionare questo Oratore", "Ok");
                    // Clearing the selection raises ItemSelected again with null, which the check
                    // at the top ignores.
                    ListaOratori.SelectedItem = null;
                    return;
                }
                else
                {
                    if (!await DisplayAlert("Attenzione", "E' stato selezionato un Oratore non disponibile secondo i criteri impostati. Continuare?", "Sì", "No"))
                    {
                        ListaOratori.SelectedItem = null;
                        return;
                    }
                }
            }

            Oratore = oratoreData.Oratore;

            // Other pages subscribe to these messages; all of them are sent before the page is
            // popped.
            MessagingCenter.Send(Oratore, "Oratore");
            if (Discorso != null)
            {
                OratoreDiscorso oratoreDiscorso = App.realmDataStore.TrovaOratoreDiscorso(Oratore, Discorso);
                // The song goes out as text, or as "" when it is 0.
                MessagingCenter.Send(oratoreDiscorso.Cantico != 0 ? oratoreDiscorso.Cantico.ToString() : "", "Cantico");
            }

            if (appuntamentoView.IsInterno)
            {
                // The speaker's congregation is sent only for an internal appointment.
                MessagingCenter.Send(Oratore.Congregazione, "Congregazione");
            }

            if (Discorso == null)
            {
                // With no talk chosen, listeners are told to blank the talk and song fields.
                MessagingCenter.Send("Discorso", "BlankDiscorso");
                MessagingCenter.Send("Cantico", "BlankCantico");
            }

            await Navigation.PopAsync();
        }
    }
}
