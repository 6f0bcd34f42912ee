/*
 * Lists every congregation with a preferred/not-preferred toggle and saves those choices through
 * App.realmDataStore. The constructor marks each congregation as preferred unless it appears among
 * the excluded bookings, then binds the list. Starting stays true from construction until
 * OnAppearing, so toggles raised before the page appears are ignored. The first later toggle sets
 * IsSave and shows the save toolbar item. The save handler passes the whole list to
 * AggiornaPrenotazioneEsclusa, then confirms and pops the page; on any exception it shows an error
 * and stays open.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using Talk.Models;
using Talk.Models.Helper;
#pragma warning disable RECS0165
namespace Talk.Views
{
    public partial class GestionePrenotazioniView : ContentPage
    {
        bool _isSave;
        public bool IsSave
        {
            set
            {
                _isSave = value;
                OnPropertyChanged(nameof(IsSave));
            }
            get
            {
                return _isSave;
            }
        }

        public bool Starting { get; set; }

        public GestionePrenotazioniView()
        {
            InitializeComponent();

            // The page opens with the save item removed, so it only shows up after a change.
            IsSave = false;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }

            /*  CARICA DA DATABASE CONGREGAZIONI */

            Starting = true;

            var congregazioni = App.realmDataStore.ListaCongregazioni();

            var escluse = App.realmDataStore.ListaPrenotazioniEscluse();

            var preferenze = new List<PreferenzaCongregazione>();
            foreach(Congregazione congregazione in congregazioni)
            {
                // A new PrenotazioneEsclusa holding only the congregation is looked up, so the
                // match depends on how that type compares instances.
                var preferenza = new PreferenzaCongregazione { Congregazione = congregazione, Preferita = escluse.Contains(new PrenotazioneEsclusa() { Congregazione = congregazione }) ? false : true };
                preferenze.Add(preferenza);
            }
            ListaCongregazioni.ItemsSource = preferenze;
        }

        protected override void OnAppearing()
        {
            Starting = false;
        }

        void Handle_Toggled(object sender, Xamarin.Forms.ToggledEventArgs e)
        {
            if(Starting)
                return;

            IsSave = true;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }

        void Handle_ItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            // Clears the selection so a tapped row does not stay highlighted; rows act only
            // through their toggles.
            ListaCongregazioni.SelectedItem = null;
        }

        async void Handle_Clicked(object sender, System.EventArgs e)
        {
            try
            {
                // The `as` cast gets back the same list assigned in the constructor.
                var lista = ListaCongregazioni.ItemsSource as List<PreferenzaCongregazione>;
                App.realmDataStore.AggiornaPrenotazioneEsclusa(lista);

                await DisplayAlert("Gestione Prenotazioni", "Preferenze salvate con successo", "Ok");
                await Navigation.PopAsync();
            }
            catch (Exception)
            {
                await DisplayAlert("Gestione Prenotazioni", "Errore durante il salvataggio delle Preferenze", "Ok");
            }
        }
    }
}
