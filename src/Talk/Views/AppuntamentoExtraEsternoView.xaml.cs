/*
 * A Xamarin.Forms page for entering or editing an extra outgoing talk on a given date: the user
 * picks one of the congregation's outgoing speakers, one of that speaker's talks, and types a
 * congregation name. Choosing a speaker rebuilds the talk picker with a "to be decided" entry in
 * front. The talk picker and text entry recompute IsSave, which shows or hides the save toolbar
 * item. Saving replaces any existing Programma in one Realm write transaction, broadcasts a
 * refresh message and pops back two pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realms;
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppuntamentoExtraEsternoView : ContentPage
    {
        private AppuntamentoView AppuntamentoView;

        public IList<Oratore> ListaOratori { get; set; }
        public string Tipo { get; set; }
        public Discorso Discorso { get; set; }
        public DateTime Data { get; set; }
        private Programma Programma { get; set; }
        private bool _isSave;
        public bool IsSave
        {
            get => _isSave;
            set
            {
                _isSave = value;
                OnPropertyChanged(nameof(IsSave));
            }
        }

        public AppuntamentoExtraEsternoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ListaOratori and BindingContext are set before InitializeComponent so the XAML bindings
        /// read the filled list when the page is built.
        /// </summary>
        public AppuntamentoExtraEsternoView(DateTime data, Programma programma, AppuntamentoView appuntamentoView = null)
        {   
            // Prendo solo Oratori della Congregazione
            Data = data;
            AppuntamentoView = appuntamentoView;
            Programma = programma;
            Tipo = "Discorso Esterno Fuori Circoscrizione";
            Title = Data.ToShortDateString();
            BindingContext = this;
            ListaOratori = App.realmDataStore.ListaOratoriCongregazioneInUscita(null, App.Congregazione, null).ToList();
            InitializeComponent();
            if (Programma != null)
            {
                // Sono in Modifica
                EntryCongregazione.Text = Programma.CongregazioneExtra;
                PickerOratori.SelectedItem = Programma.Oratore;
                // Called directly so the talk picker is filled for the stored speaker before the
                // loop below searches it.
                Handle_OratSelectedIndexChanged(PickerOratori, null);
                // If more than one entry matches, the last one stays selected. If none matches, no
                // talk is selected.
                foreach (OratoreDiscorso oratoreDiscorso in PickerDiscorsi.ItemsSource)
                {
                    if (oratoreDiscorso.Discorso.Equals(Programma.Discorso))
                    {
                        PickerDiscorsi.SelectedItem = oratoreDiscorso;
                    }
                }
                Handle_DiscSelectedIndexChanged(PickerDiscorsi, null);
            }
            // Runs after the edit prefill too, so the save item starts hidden until the user
            // changes the talk or the text.
            IsSave = false;
            // Aggiungo Menù
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }

        void Handle_Salva(object sender, EventArgs e)
        {
            //Scrivo su Database
            Realm myDatabase = App.realmDataStore.vRealmDb;
            // Removing the old Programma and adding the new one in the same transaction makes an
            // edit replace the record in one commit.
            Transaction transazione = myDatabase.BeginWrite();
            if (Programma != null)
            {
                myDatabase.Remove(Programma);
            }

            Programma programma = new Programma()
            {
                Discorso = (PickerDiscorsi.SelectedItem as OratoreDiscorso).Discorso,
                Congregazione = null,
                Data = Data,
                CongregazioneEsterna = App.Congregazione,
                CongregazioneExtra = EntryCongregazione.Text,
                Oratore = PickerOratori.SelectedItem as Oratore,
                IsCongresso = false,
                IsVisita = false,
                IsStandard = false,
                IsExtra = true,
            };
            // A new object is always added; with update set to false, no existing record is
            // overwritten in place.
            myDatabase.Add(programma, false);

            transazione.Commit();

            // Subscribers to the "Query" message from a string sender are told the data changed.
            MessagingCenter.Send("Nuovo", "Query");
            try
            {   // In questo caso SEMPRE Modifica e faccio pop dalla pagina
                // di provenienza
                Navigation.PopAsync();
                Navigation.PopAsync();
            }
            catch { }
            // CloseMaster is only invoked when the caller passed a view and that view has it set.
            if (AppuntamentoView != null && AppuntamentoView.CloseMaster != null)
            {
                AppuntamentoView.CloseMaster();
            }
        }

        /// <summary>
        /// A new speaker replaces the talk list, so any earlier talk choice no longer counts and
        /// saving is disabled.
        /// </summary>
        void Handle_OratSelectedIndexChanged(object sender, EventArgs e)
        {
            IsSave = false;
            // Aggiungo Menù
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }

            Oratore oratore = (sender as Picker).SelectedItem as Oratore;
            List<OratoreDiscorso> listaDiscorsi = App.realmDataStore.ListaDiscorsiOratoreNonOscurati(oratore);
            // The placeholder goes at index 0 so "to be decided" is always first. Nominativo uses
            // ?. so a cleared speaker gives null rather than throwing.
            OratoreDiscorso daStabilire = new OratoreDiscorso
            {
                Discorso = App.DiscorsoDaStabilire,
                Numero = App.DiscorsoDaStabilire.DiId,
                Nominativo = oratore?.Nominativo,
                Oratore = oratore
            };
            listaDiscorsi.Insert(0, daStabilire);
            PickerDiscorsi.ItemsSource = listaDiscorsi;
        }

        void Handle_DiscSelectedIndexChanged(object sender, EventArgs e)
        {
            // Saving needs a talk, a speaker and a non-empty congregation name. For example, text
            // "A" with both pickers set gives true, but spaces alone also count as non-empty.
            IsSave = ((PickerDiscorsi.SelectedItem != null) &&
              (PickerOratori.SelectedItem != null) &&
              EntryCongregazione.Text != null &&
              EntryCongregazione.Text.Length > 0);
            // Aggiungo Menù
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }

        void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Uses the same rule as the talk handler, so typing or clearing the name toggles the
            // save item at once.
            IsSave = ((PickerDiscorsi.SelectedItem != null) &&
              (PickerOratori.SelectedItem != null) &&
              EntryCongregazione.Text != null &&
              EntryCongregazione.Text.Length > 0);
            // Aggiungo Menù
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }
    }
}
