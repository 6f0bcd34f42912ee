/*
 * Shows a popup for moving a speaker to another congregation. The constructor loads every
 * congregation from the realm store and fills the picker with all of them except the speaker's
 * current one. Choosing an item sets IsSave, which raises a change notification, since the page is
 * its own binding context. OnSave asks for confirmation, writes the change to the store, then
 * closes the popup; OnClose closes it without saving.
 */
namespace Talk.Views
{
    using System;
    using System.Linq;

    using Rg.Plugins.Popup.Pages;
    using Rg.Plugins.Popup.Services;
    using Talk.Models;

    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CambioCongregazioneView : PopupPage
    {
        private bool _isSave;

        public CambioCongregazioneView()
        {
            this.InitializeComponent();
        }

        public CambioCongregazioneView(Oratore oratore)
        {
            this.Oratore = oratore;
            this.IsSave = false;
            this.InitializeComponent();
            this.BindingContext = this;

            var congregazioni = App.realmDataStore.ListaCongregazioni().ToList();
            // The speaker's current congregation is dropped so it cannot be chosen as the target;
            // this depends on how the list matches items.
            congregazioni.Remove(oratore.Congregazione);

            this.PickerCongregazioni.ItemsSource = congregazioni;
        }

        public Oratore Oratore { get; set; }

        public bool IsSave
        {
            get
            {
                return this._isSave;
            }

            set
            {
                this._isSave = value;
                this.OnPropertyChanged("IsSave");
            }
        }

        private void Handle_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Once set, IsSave is never turned back to false here.
            if (this.PickerCongregazioni.SelectedItem != null)
            {
                this.IsSave = true;
            }
        }

        private async void OnSave(object sender, EventArgs e)
        {
            var congregazione = this.PickerCongregazioni.SelectedItem as Congregazione;
            var action = await this.DisplayActionSheet($"Inserire {this.Oratore.Nominativo} nella congregazione {congregazione.Nome}?", "Annulla", null, "Conferma Cambio Congregazione");
            // Cancel or dismissing the sheet returns any other value, so nothing changes.
            if (action != "Conferma Cambio Congregazione")
            {
                return;
            }

            App.realmDataStore.CambiaCongregazione(this.Oratore, congregazione);
            await PopupNavigation.Instance.PopAsync();
        }

        private async void OnClose(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
