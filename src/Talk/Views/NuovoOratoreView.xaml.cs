/*
 * Form page for adding an Oratore to a given Congregazione. The switch and text handlers all call
 * SetSave, which puts MenuSalva in the toolbar only while both name and surname are filled in.
 * Clicking it stores the entries and switch states through App.realmDataStore, shows the result
 * and leaves the page on success. Only the constructor that takes a Congregazione sets
 * Congregazione and the BindingContext.
 */
using System;
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NuovoOratoreView : ContentPage
    {
        bool _isSave = false;

        public Congregazione Congregazione { get; set; }

        /// <summary>
        /// Raises OnPropertyChanged so XAML bound to this page, through BindingContext = this, sees
        /// each change.
        /// </summary>
        public bool IsSave
        {
            get { return _isSave; }
            set
            {
                _isSave = value;
                OnPropertyChanged(nameof(IsSave));
            }
        }

        public NuovoOratoreView()
        {
            InitializeComponent();
        }

        public NuovoOratoreView(Congregazione congregazione)
        {
            Congregazione = congregazione;

            InitializeComponent();

            BindingContext = this;

            // Starts the form with Anziano on, so SM starts off.
            SwitchAnziano.IsToggled = true;
        }

        /// <summary>
        /// Each of the SM and Anziano handlers sets the other switch to the opposite of its own, so
        /// exactly one stays on.
        /// </summary>
        private void Handle_ToggledSM(object sender, ToggledEventArgs e)
        {
            SwitchAnziano.IsToggled = !SwitchSM.IsToggled;

            SetSave();
        }

        private void Handle_ToggledAnziano(object sender, ToggledEventArgs e)
        {
            SwitchSM.IsToggled = !SwitchAnziano.IsToggled;

            SetSave();
        }

        private void Handle_ToggledCoord(object sender, ToggledEventArgs e)
        {
            SetSave();
        }
        private void Handle_ToggledII(object sender, ToggledEventArgs e)
        {
            SetSave();
        }

        void SetSave()
        {
            // Null and empty both count as missing: "Mario" with "" gives false, "Mario" with
            // "Rossi" gives true.
            IsSave = EntryNome.Text != null && EntryNome.Text.Length > 0 && EntryCognome.Text != null && EntryCognome.Text.Length > 0;

            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }

        private void Handle_OratChanged(object sender, TextChangedEventArgs e)
        {
            SetSave();
        }

        private void Handle_SalvaClicked(object sender, EventArgs e)
        {
            // A null result means the insert failed.
            Oratore oratore = App.realmDataStore.InserisciOratore(Congregazione, EntryNome.Text, EntryCognome.Text, EntryTelefono.Text, EntryMail.Text, SwitchSM.IsToggled, SwitchAnziano.IsToggled, false, SwitchII.IsToggled, SwitchAssistente.IsToggled);

            if (oratore != null)
            {
                DisplayAlert($"{oratore.Nome} {oratore.Cognome}", "Dati salvati con successo", "OK");

                Navigation.PopAsync();
            }
            else
            {
                DisplayAlert("Nuovo Oratore", "Errore nel salvataggio dei dati", "OK");
            }

            // Hides the save item after each attempt, whatever the result; the user must edit the
            // form again to get it back.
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
    }
}
