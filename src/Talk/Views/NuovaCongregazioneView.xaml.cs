/*
 * A Xamarin.Forms page for creating or editing a Congregazione, where a null constructor argument
 * means a new one. The page is its own BindingContext and starts with the MenuSalva toolbar item
 * hidden. Each text change in the name entry calls SetSave, which shows MenuSalva only while the
 * name is non-empty. Saving parses the optional coordinates, then inserts or updates through
 * App.realmDataStore, reports the result, and hides MenuSalva again.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Talk.Models;

namespace Talk.Views
{
    [XamlCompilationAttribute (XamlCompilationOptions.Compile)]
	public partial class NuovaCongregazioneView : ContentPage
	{
        /// <summary>
        /// Backing field for IsSave; the setter raises OnPropertyChanged so bindings on this page
        /// refresh.
        /// </summary>
        bool _isSave;
        public bool IsSave
        {
            get => _isSave;
            set
            {
                _isSave = value;
                OnPropertyChanged(nameof(IsSave));
            }
        }

        public Congregazione Congregazione
        {
            get; set;
        }

        public NuovaCongregazioneView (Congregazione congregazione)
        {
            Congregazione = congregazione;
            InitializeComponent ();
            // Bindings in the XAML resolve against this page's own IsSave and Congregazione
            // properties.
            BindingContext = this;
            if (Congregazione != null)
            {
                Title = Congregazione.Nome;
            }
            IsSave = false;
            // The Contains checks keep MenuSalva in ToolbarItems at most once and avoid removing
            // an absent item.
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);
            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);

        }

        void SetSave()
        {
            // Example: null or "" gives false and removes the item, while "A" gives true and adds
            // it.
            IsSave = EntryNome.Text != null && EntryNome.Text.Length > 0;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);
            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);
        }

        void Handle_CongChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            SetSave();
        }

        void Handle_SalvaClicked(object sender, EventArgs e)
        {
            double? latitude = null;
            double? longitude = null;
            // A coordinate stays null when its entry text is null; a comma is turned into a dot so
            // "45,5" parses as 45.5 under the invariant culture.
            if(EntryLatitudine.Text != null)
            {
                try
                {
                    latitude = Double.Parse(EntryLatitudine.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // A parse failure alerts and returns before anything is stored.
                    DisplayAlert(Title, "Coordinate non valide", "OK");
                    return;
                } 
            }
            if (EntryLongitudine.Text != null)
            {
                try
                {
                    longitude = Double.Parse(EntryLongitudine.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    DisplayAlert(Title, "Coordinate non valide", "OK");
                    return;
                }
            }


            if (Congregazione == null)
            {
                // The inserted object is assigned back, so a null result reaches the error branch
                // below.
                Congregazione = App.realmDataStore.InserisciCongregazione(EntryNome.Text, EntryIndirizzo.Text, EntryGiorno.Text, EntryOra.Text, latitude, longitude);
            }
            else
            {
                App.realmDataStore.AggiornaCongregazioneFull(Congregazione, EntryNome.Text, EntryIndirizzo.Text, EntryGiorno.Text, EntryOra.Text, latitude, longitude);
            }

            if (Congregazione != null)
            {
                DisplayAlert(Congregazione.Nome, "Dati salvati con successo", "OK");
                Navigation.PopAsync();
            }
            else
            {
                DisplayAlert(Title, "Errore nel salvataggio dei dati", "OK");
            }
            // MenuSalva is hidden after either outcome until the next name change calls SetSave.
            IsSave = false;
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);
            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);
        }
	}
}
