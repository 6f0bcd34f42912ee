/*
 * Popup that sets a Programma's theme and song; IsSave tracks whether the theme text is long
 * enough, OnSave passes both entry texts to the data store and then closes, and OnClose only
 * closes.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Talk.Models;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemaVisitaView : PopupPage
    {
        bool _isSave;

        public Programma Programma { get; set; }
        public bool IsSave
        {
            get { return _isSave; }
            set
            {
                _isSave = value;
                OnPropertyChanged(nameof(IsSave));
            }
        }

        public TemaVisitaView()
        {
            InitializeComponent();
        }

        public TemaVisitaView(Programma programma)
        {
            Programma = programma;
            // IsSave stays false until the theme text changes.
            IsSave = false;
            InitializeComponent();
            // The page is its own binding context, so XAML bindings resolve against Programma and
            // IsSave.
            BindingContext = this;
        }

        async void OnSave(object sender, EventArgs e)
        {
            App.realmDataStore.ImpostaTemaVisita(Programma, EntryTema.Text, EntryCantico.Text);
            await PopupNavigation.Instance.PopAsync(true);
        }

        async void OnClose(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync(true);
        }

        void Handle_TestiChanged(object sender, TextChangedEventArgs e)
        {
            // Null or fewer than three characters gives false: "ab" gives false and "abc" gives
            // true; the song entry is not checked.
            IsSave = EntryTema.Text != null && EntryTema.Text.Length >= 3;
        }
    }
}
