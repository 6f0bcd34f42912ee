/*
 * Popup page for editing the Cantico number of a Models.OratoreDiscorso: the constructor fills the
 * entry, OnSave parses it and stores it through App.realmDataStore.ImpostaCantico before closing,
 * and OnClose closes without storing.
 */
using Rg.Plugins.Popup.Services;
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImpostaCanticoView : Rg.Plugins.Popup.Pages.PopupPage
    {
        public Models.OratoreDiscorso OratoreDiscorso { get; set; }

        public ImpostaCanticoView()
        {
            InitializeComponent();
        }

        public ImpostaCanticoView(Models.OratoreDiscorso oratoreDiscorso)
        {
            OratoreDiscorso = oratoreDiscorso;

            InitializeComponent();

            BindingContext = this;

            // A Cantico of zero or less leaves the entry empty instead of showing 0.
            if (oratoreDiscorso.Cantico > 0)
            {
                EntryCantico.Text = oratoreDiscorso.Cantico.ToString() ?? "";
            }
        }

        async void OnSave(object sender, EventArgs e)
        {
            int cantico = 0;
            // Empty or non-numeric text shows an alert and keeps the popup open; any integer,
            // including zero or negative, is stored.
            if (!int.TryParse(EntryCantico.Text, out cantico))
            {
                await DisplayAlert("Attenzione", "Cantico non valido", "Ok");
                return;
            }

            App.realmDataStore.ImpostaCantico(OratoreDiscorso, cantico);

            await PopupNavigation.Instance.PopAsync(true);
        }

        async void OnClose(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync(true);
        }
    }
}
