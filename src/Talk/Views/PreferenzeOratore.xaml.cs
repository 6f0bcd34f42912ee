/*
 * Edits a speaker's preferences: a month count, an optional unavailability date range and which
 * congregations are preferred. The constructor fills the pickers, switch and list from the Oratore
 * and App.realmDataStore while Starting is true, and the change handlers return early during that
 * time. OnAppearing clears Starting, after which edits set IsSave and show the MenuSalva toolbar
 * item. Handle_Clicked checks the date order, saves the preferences and the excluded
 * congregations, then pops the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realms;
using Talk.Models;
using Talk.Models.Helper;
using Xamarin.Forms;

namespace Talk.Views {
    public partial class PreferenzeOratore : ContentPage {
        public bool _isIndisponibile = false;
        private bool _isSave = false;
        public Oratore Oratore { get; set; }
        /// <summary>
        /// Stays true from the constructor until OnAppearing, so controls set in code do not mark
        /// the page as changed.
        /// </summary>
        public bool Starting { get; set; }
        /// <summary>
        /// DataMinima and DataMassima have no change notification, so the constructor sets them
        /// before BindingContext is assigned.
        /// </summary>
        public DateTime DataMinima { get; set; }
        public DateTime DataMassima { get; set; }
        public bool IsIndisponibile
        {
            get {return _isIndisponibile;}
            set
            {
                _isIndisponibile = value;
                OnPropertyChanged("IsIndisponibile");
            }
        }
        /// <summary>
        /// Marks unsaved changes; the setter only notifies, and each handler adds or removes
        /// MenuSalva itself.
        /// </summary>
        public bool IsSave
        {
            get { return _isSave; }
            set
            {
                _isSave = value;
                OnPropertyChanged("IsSave");
            }
        }

        public PreferenzeOratore() {
            InitializeComponent();
        }

        public PreferenzeOratore(Oratore oratore) {
            DataMinima = DateTime.Now.AddMonths(-6);
            DataMassima = DateTime.Now.AddMonths(12);
            InitializeComponent();
            BindingContext = this;

            // The page starts unchanged, so MenuSalva is removed if present; the add branch cannot
            // run here.
            IsSave = false;

            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);

            Starting = true;
            Oratore = oratore;
            //picker dei mesi
            PickerMesi.ItemsSource = new List<string>{ "1 Mese", "2 Mesi", "3 Mesi", "4 mesi","5 mesi","6 mesi"};
            if (Oratore.DataMinIndisponibilita != null)
                PickerDataMin.Date = Oratore.DataMinIndisponibilitaTO.Value.Date;

            if (Oratore.DataMaxIndisponibilita != null)
                PickerDataMax.Date = Oratore.DataMaxIndisponibilitaTO.Value.Date;
            // Unavailability counts as active whenever a start date is stored.
            IsIndisponibile = Oratore.DataMinIndisponibilita != null;
            SwitchDate.IsToggled = IsIndisponibile;
            var mesi = Oratore.MesiEsterni;
            // A stored 0 is shown as one month; for example 3 maps to index 2, "3 Mesi".
            if (Oratore.MesiEsterni == 0)
                mesi = 1;
            PickerMesi.SelectedIndex = mesi - 1;
            
            var congregazioni = App.realmDataStore.ListaCongregazioni();
            var esclusi = App.realmDataStore.ListaCongregazioniEscluse(Oratore);

            var preferenze = new List<PreferenzaCongregazione>();
            // A congregation is preferred unless the excluded list contains a matching
            // CongregazioneEsclusa, which depends on how that type defines equality.
            foreach (var congregazione in congregazioni) {
                var esclusa = new CongregazioneEsclusa { Congregazione = congregazione, Oratore = Oratore };
                var preferenza = new PreferenzaCongregazione { Congregazione = congregazione, Preferita = !esclusi.Contains(esclusa) };
                preferenze.Add(preferenza);
            }
            ListaCongregazioni.ItemsSource = preferenze;
        }

        private void Handle_DateSelected(object sender, DateChangedEventArgs e) {
            if(Starting)
                return;

            IsSave = true;
            
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);

            // Keeps IsIndisponibile in step with the switch.
            IsIndisponibile = SwitchDate.IsToggled;
        }

        private void Handle_Toggled_Indisp(object sender, ToggledEventArgs e) {
            if(Starting)
                return;

            IsSave = true;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);

            IsIndisponibile = SwitchDate.IsToggled;
        }

        protected override void OnAppearing() {
            Starting = false;
        }

        /// <summary>
        /// Marks the page as changed without touching IsIndisponibile.
        /// </summary>
        private void Handle_Toggled(object sender, ToggledEventArgs e) {
            if(Starting)
                return;

            IsSave = true;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);
        }

        private void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e) {
            // Clears the selection after each tap so rows are not left highlighted.
            ListaCongregazioni.SelectedItem = null;
        }

        private async void Handle_Clicked(object sender, EventArgs e) {
            try
            {
                // The date order is checked only while unavailability is on; a start later than
                // the end blocks the save.
                if (SwitchDate.IsToggled && PickerDataMin.Date > PickerDataMax.Date) {
                    await DisplayAlert("Preferenze", "Date non corrette", "Ok");
                    return;
                }

                // SelectedIndex+1 reverses the constructor's mapping; the dates are passed even
                // when the switch is off.
                App.realmDataStore.AggiornaOratorePreferenze(Oratore, PickerMesi.SelectedIndex+1, SwitchDate.IsToggled, PickerDataMin.Date, PickerDataMax.Date);
                
                // Passes the list instance the constructor bound to ListaCongregazioni.
                App.realmDataStore.AggiornaCongregazioneEsclusa(Oratore, ListaCongregazioni.ItemsSource as List<PreferenzaCongregazione>);
                await DisplayAlert(Oratore.Nominativo, "Preferenze salvate con successo", "Ok");
                // The page closes only after both updates succeed; any exception leaves it open
                // with an error alert.
                await Navigation.PopAsync();
            } catch (Exception)
            {
                await DisplayAlert(Oratore.Nominativo, "Errore durante il salvataggio delle Preferenze", "Ok");
            }
        }

        private void Handle_SelectedIndexChanged(object sender, EventArgs e) {
            if(Starting)
                return;

            // The page counts as changed only while a month option is selected.
            IsSave = PickerMesi.SelectedItem != null;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);
        }
    }
}
