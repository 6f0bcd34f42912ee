/*
 * Xamarin.Forms page for entering or editing an extra appointment on a given date: a talk chosen
 * from a picker, plus free-text speaker, congregation and song number. The constructor loads the
 * talks from the Realm store and pre-fills the fields from an existing Programma when one is
 * passed in. The picker and text handlers recompute IsSave, which shows or hides the save toolbar
 * item, and the picker handler also looks up the last time the chosen talk was given. Saving
 * replaces the record inside one Realm write transaction, sends a "Query" message and pops two
 * pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppuntamentoExtraView : ContentPage
    {
        /// <summary>
        /// Optional calling page; after a save its CloseMaster is invoked only when both this field
        /// and that delegate are non-null.
        /// </summary>
        AppuntamentoView AppuntamentoView;

        public IList<Discorso> ListaDiscorsi { get; set; }
        public string Tipo { get; set; }
        public string UltimoOratore { get; set; }
        public string UltimaData { get; set; }
        public string NumeroCantico { get; set; }
        public Discorso Discorso { get; set; }
        public DateTime Data { get; set; }
        /// <summary>
        /// Record being edited, or null for a new entry; on save it is removed and a fresh record
        /// added rather than updated in place.
        /// </summary>
        Programma Programma { get; set; }
        public Talk.Models.Helper.OratoreData OratoreData { get; set; }

        bool _isSave;
        public bool IsSave
        {
            get { return _isSave; }
            set
            {
                this._isSave = value;
                this.OnPropertyChanged("IsSave");
            }
        }

        public AppuntamentoExtraView()
        {
            InitializeComponent();
        }

        public AppuntamentoExtraView(DateTime data, Programma programma, AppuntamentoView appuntamentoView = null)
        {
            AppuntamentoView = appuntamentoView;

            Data = data;
            Programma = programma;

            Tipo = "Discorso Interno Oratore non in Elenco";

            this.Title = Data.ToShortDateString();
            this.BindingContext = this;

            ListaDiscorsi = App.realmDataStore.ListaDiscorsi(false).ToList();
            // Placeholder talk goes at index 0 so it is the first choice; being non-null,
            // selecting it still satisfies the IsSave check.
            ListaDiscorsi.Insert(0, App.DiscorsoDaStabilire);
            
            // Must run before the block below, because it creates PickerDiscorsi, EntryOratore and
            // the other controls used there.
            InitializeComponent();

            if (Programma != null)
            {
                PickerDiscorsi.SelectedItem = programma.Discorso;
                EntryOratore.Text = Programma.OratoreExtra;
                EntryCongregazione.Text = Programma.CongregazioneExtra;
                EntryCantico.Text = Programma.NumeroCantico;
            }

            // Starts false, so MenuSalva is removed from the toolbar until a handler finds a
            // selected talk and a speaker name.
            IsSave = false;
            if (IsSave == false && this.ToolbarItems.Contains(MenuSalva))
            {
                this.ToolbarItems.Remove(MenuSalva);
            }
            if (IsSave == true && !this.ToolbarItems.Contains(MenuSalva))
            {
                this.ToolbarItems.Add(MenuSalva);
            }
        }

        private void Handle_Salva(object sender, EventArgs e)
        {
            Realms.Realm realm = App.realmDataStore.vRealmDb;
            // The removal of the old record and the add both happen inside this transaction, which
            // is committed only after the new record is built.
            var transaction = realm.BeginWrite();

            if (Programma != null)
                realm.Remove(Programma);

            var programma = new Programma()
            {
                Discorso = PickerDiscorsi.SelectedItem as Discorso,
                Congregazione = App.Congregazione,
                Data = Data,
                CongregazioneEsterna = null,
                OratoreExtra = EntryOratore.Text,
                CongregazioneExtra = EntryCongregazione.Text,
                IsCongresso = false,
                IsVisita = false,
                IsStandard = false,
                IsExtra = true
            };

            try
            {
                // Dots and commas are stripped first, so "1.2" parses as 12; null or non-numeric
                // text throws, the exception is swallowed and Cantico keeps its default.
                programma.Cantico = int.Parse(EntryCantico.Text.Replace(".", "").Replace(",", ""));
            }
            catch (Exception)
            {
            }

            realm.Add(programma);
            transaction.Commit();

            MessagingCenter.Send<string>("Nuovo", "Query");
            try
            {
                Navigation.PopAsync();
                Navigation.PopAsync();
            }
            catch (Exception)
            {
            }
            if (AppuntamentoView != null && AppuntamentoView.CloseMaster != null)
                AppuntamentoView.CloseMaster();
        }

        void Handle_DiscSelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Speaker text only needs a length above zero, so whitespace alone enables saving.
            IsSave = PickerDiscorsi.SelectedItem != null && EntryOratore.Text != null && EntryOratore.Text.Length > 0;

            if (IsSave == false && this.ToolbarItems.Contains(MenuSalva))
            {
                this.ToolbarItems.Remove(MenuSalva);
            }
            if (IsSave == true && !this.ToolbarItems.Contains(MenuSalva))
            {
                this.ToolbarItems.Add(MenuSalva);
            }

            var programma = App.realmDataStore.DataUltimoDiscorsoNumero(PickerDiscorsi.SelectedItem as Discorso, App.Congregazione);

            if(programma != null)
            {
                UltimoOratore = programma.Oratore != null ? programma.Oratore.Nominativo : programma.OratoreExtra;
                // Two hours are added before formatting, so a stored time of 23:00 on the 5th is
                // shown as the 6th.
                UltimaData =  programma.Data.DateTime.AddHours(2).ToShortDateString();
            }
            else
            {
                UltimoOratore = "-";
                UltimaData = "-";
            }

            // UltimoOratore and UltimaData have plain setters, so their change notifications are
            // raised here by hand.
            this.OnPropertyChanged("UltimoOratore");
            this.OnPropertyChanged("UltimaData");
        }

        void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // Same save rule as the picker handler, but without the last-talk lookup.
            IsSave = PickerDiscorsi.SelectedItem != null && EntryOratore.Text != null && EntryOratore.Text.Length > 0;
            if (IsSave == false && this.ToolbarItems.Contains(MenuSalva))
            {
                this.ToolbarItems.Remove(MenuSalva);
            }
            if (IsSave == true && !this.ToolbarItems.Contains(MenuSalva))
            {
                this.ToolbarItems.Add(MenuSalva);
            }
        }

    }
}
