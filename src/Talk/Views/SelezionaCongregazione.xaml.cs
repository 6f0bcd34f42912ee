/*
 * Shows congregations from App.realmDataStore in a list, optionally leaving one out. Picking one
 * broadcasts it through MessagingCenter under "Congregazione", sends "BlankOratore" and
 * "BlankDiscorso" messages, then pops the page.
 */
using System.Collections.Generic;
using Talk.Models;
using Xamarin.Forms;

namespace Talk.Views
{
    public partial class SelezionaCongregazione : ContentPage
    {
        private bool _isDevelop;
        private AppuntamentoView appuntamentoView;

        public bool IsDevelop
        {
            get => _isDevelop;
            set
            {
                _isDevelop = value;
                // Notifies bindings of the change, since the page is its own BindingContext.
                OnPropertyChanged("IsDevelop");
            }
        }

        public SelezionaCongregazione()
        {
            InitializeComponent();
            BindingContext = this;
            IsDevelop = false;
        }

        public SelezionaCongregazione(AppuntamentoView appuntamentoView, Congregazione congregazioneDaEscludere)
        {
            this.appuntamentoView = appuntamentoView;
            InitializeComponent();
            BindingContext = this;
            IsDevelop = false;
            if (congregazioneDaEscludere == null)
            {
                ListaCongregazioni.ItemsSource = App.realmDataStore.ListaCongregazioni();
            }
            else
            {
                // The list form is fetched here so one entry can be removed; if Remove finds no
                // equal item, the list stays whole.
                List<Congregazione> congregazioni = App.realmDataStore.ListaCongregazioniList();
                congregazioni.Remove(congregazioneDaEscludere);
                ListaCongregazioni.ItemsSource = congregazioni;
            }
        }

        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The 'as' cast yields null when the selected item is not a Congregazione, and that
            // null is still sent.
            MessagingCenter.Send(e.SelectedItem as Congregazione, "Congregazione");
            MessagingCenter.Send("Oratore", "BlankOratore");
            MessagingCenter.Send("Discorso", "BlankDiscorso");
            Navigation.PopAsync();
        }
    }
}
