/*
 * Shows a list of Discorso items and, when built with an Oratore, the controls for viewing and
 * editing that Oratore. The constructor picks the long or short list, works out permission flags
 * from the App state and subscribes to the "LoadRealmOK" and "LoadRealmKO" messages that refill or
 * clear the active list; RefreshCommand resends "LoadRealmOK" to run that refill again. The switch
 * and text handlers keep the role switches consistent and end in SetSave, which shows the
 * MenuSalva toolbar item only while both name fields are filled. Handle_SalvaClicked validates the
 * entries and passes them to AggiornaOratore. The page is its own BindingContext, so the
 * properties that raise OnPropertyChanged drive the XAML bindings.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using Talk.Models;
using Talk.Utils;
using Rg.Plugins.Popup.Services;
using System.Windows.Input;
using Talk.Services;
using System.Linq;

using System.Net.Http;

namespace Talk.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DiscorsoView : ContentPage
    {
        bool _isDevelop;
        public bool IsDevelop
        {
            set
            {
                // The setter raises a change notification so bindings on this page update; the
                // constructor sets it to false.
                _isDevelop = value;
                OnPropertyChanged("IsDevelop");
            }
            get { return _isDevelop; }
        }
        
        bool _isRefreshing;
        public bool IsRefreshing
        {
            set
            {
                // RefreshCommand sets this to true before resending the load message and back to
                // false after it.
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
            get { return _isRefreshing; }
        }

        bool _isSave;
        public bool IsSave
        {
            set
            {
                // Tracks whether the save toolbar item should be shown; SetSave recomputes it, and
                // the constructor and the save handler reset it to false.
                _isSave = value;
                OnPropertyChanged("IsSave");
            }
            get { return _isSave; }
        }

        /// <summary>
        /// Has no notification of its own; the IsLongList setter keeps it equal to the negation of
        /// IsLongList and raises the change for both.
        /// </summary>
        public bool IsShortList { get; set; }
        bool _isLongList;
        public bool IsLongList
        {
            set
            {
                _isLongList = value;
                IsShortList = !value;
                OnPropertyChanged("IsLongList");
                OnPropertyChanged("IsShortList");
            }
            get { return _isLongList; }
        }

        /// <summary>
        /// These are plain auto-properties with no change notification, so a new value assigned
        /// after BindingContext is set reaches bindings only if OnPropertyChanged is raised for
        /// that name, as Handle_ClickedEliminato does for TestoEliminato.
        /// </summary>
        public bool IsSetAdmin { get; set; }
        public bool IsAnziano { get; set; }
        public bool IsOratore { get; set; }
        public bool IsNotOratore { get; set; }
        public bool IsCoordinatore { get; set; }
        public bool IsNotCoordinatore { get; set; }
        public string TestoEliminato { get; set; }

        /// <summary>
        /// When set, a coordinator's selection in the long list calls this callback instead of
        /// pushing an OratoreView.
        /// </summary>
        public Action<Discorso> ItemSelected { get; set; }
        public Oratore Oratore { get; set; }
        /// <summary>
        /// Points at whichever of the two XAML lists is active, and every later ItemsSource or
        /// SelectedItem change goes through it.
        /// </summary>
        public ListView ListaDiscorsi { get; set; }

        /// <summary>
        /// Passing null opens the page in all-outlines mode, with the long list.
        /// </summary>
        public DiscorsoView() : this(null) { }
        /// <summary>
        /// Colour strings come from Settings so the XAML can bind to them.
        /// </summary>
        public string Giallo => Settings.COLORE_GIALLO;
        public string Arancio => Settings.COLORE_ARANCIO;
        public string Rosso => Settings.COLORE_ROSSO;


        /// <summary>
        /// With oratore null the page lists all outlines in the long list; with a speaker it lists
        /// that speaker's own outlines in the short list and shows the speaker's details.
        /// </summary>
        public DiscorsoView (Oratore oratore)
		{
			InitializeComponent();

			// MenuSalva is removed straight after InitializeComponent, so saving stays hidden
			// until an edit makes SetSave add it back.
			if (ToolbarItems.Contains(MenuSalva))
				ToolbarItems.Remove(MenuSalva);

            Title = oratore== null?"Schemi": oratore.Nome + " " + oratore.Cognome;
            Oratore = oratore;

            // True for an admin, or when the page's Oratore has the same OrId as the signed-in
            // user.
            IsOratore = App.Admin || (Oratore != null && App.OrId != null && Oratore.OrId.Equals(App.OrId));
            // True if any one of these holds: the user is admin; in all-outlines mode, the
            // signed-in Oratore is a coordinator or an assistant; the shown Oratore's congregation
            // has the signed-in user as its Coordinatore; or the signed-in user is an assistant in
            // a congregation with the same CoId.
            IsCoordinatore = App.Admin || (oratore == null && App.Oratore != null && (App.Oratore.IsCoordinatore || App.Oratore.IsAssistente) 
                || (oratore != null && oratore.Congregazione != null && oratore.Congregazione.Coordinatore != null && App.OrId != null && oratore.Congregazione.Coordinatore.OrId == App.OrId) 
                || (oratore != null && oratore.Congregazione != null && App.Oratore.IsAssistente && oratore.Congregazione.CoId == App.Oratore.Congregazione.CoId));


            // Coordinator rights imply IsOratore. The two negated flags exist for bindings that
            // need the inverse value.
            IsOratore = IsOratore || IsCoordinatore || App.Admin;
            IsNotOratore = !IsOratore;
            IsNotCoordinatore = !IsCoordinatore;

            // Offered only to an admin viewing a coordinator who is not hidden and is not already
            // an admin.
            IsSetAdmin = App.Admin &&  oratore != null && !oratore.IsEliminato && oratore.IsCoordinatore && !oratore.IsAdmin;

            IsDevelop = false;
            IsLongList = oratore == null;
            // Handle_ClickedEliminato compares this exact text to decide between hiding and
            // restoring, so the two strings act as state.
            TestoEliminato = oratore != null && oratore.IsEliminato ? "Ripristina Oratore": "Nascondi Oratore";

			// Setting the page as its own BindingContext is what makes the properties above
			// reachable from XAML.
			BindingContext = this;

			IsSave = false;

			// The same remove-or-add step appears again in SetSave and after saving; it makes the
			// toolbar match IsSave.
			if (!IsSave && ToolbarItems.Contains(MenuSalva))
				ToolbarItems.Remove(MenuSalva);

			if (IsSave && !ToolbarItems.Contains(MenuSalva))
				ToolbarItems.Add(MenuSalva);

			if (IsLongList)
				ListaDiscorsi = ListaDiscorsiLong;
			else
				ListaDiscorsi = ListaDiscorsiShort;

			// In speaker mode the list is filled at once; in all-outlines mode it stays empty
			// until "LoadRealmOK" arrives.
			if (oratore != null)
				ListaDiscorsi.ItemsSource = App.realmDataStore.ListaDiscorsiOratore(oratore);

            // The handler recomputes IsCoordinatore with the same expression as the constructor,
            // because App.Oratore and App.OrId may have changed by the time the data loads. For a
            // Collaboratore it returns after setting IsAnziano and leaves the list as it was.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmOK", (item) =>
            {
                IsAnziano = (App.Admin || (App.Oratore != null && App.Oratore.IsAnziano));

                if (App.Collaboratore)
                    return;

                IsCoordinatore = App.Admin || (oratore == null && App.Oratore != null && (App.Oratore.IsCoordinatore || App.Oratore.IsAssistente)
                || (oratore != null && oratore.Congregazione != null && oratore.Congregazione.Coordinatore != null && App.OrId != null && oratore.Congregazione.Coordinatore.OrId == App.OrId)
                || (oratore != null && oratore.Congregazione != null && App.Oratore.IsAssistente && oratore.Congregazione.CoId == App.Oratore.Congregazione.CoId));

                if (oratore != null)
                    ListaDiscorsi.ItemsSource = App.realmDataStore.ListaDiscorsiOratore(oratore);
                else
                    ListaDiscorsi.ItemsSource = App.realmDataStore.ListaDiscorsi(true);

            });
            // When loading fails, coordinator rights are withdrawn and the list is emptied.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmKO", (item) =>
            {
                IsCoordinatore = false;
                ListaDiscorsi.ItemsSource = null;
            });

        }

        async void ViewPdf(object sender, EventArgs args)
        {
            // The button's CommandParameter carries the Discorso of its row.
            Discorso discorso = (sender as Button).CommandParameter as Discorso;

            Dictionary<string, string> dict = new Dictionary<string, string>();

            // The LoadingView popup is pushed before the PDF request. The file name comes from
            // DiId, so an outline with DiId 12 gives "12.pdf".
            await PopupNavigation.Instance.PushAsync(new LoadingView(true), true);
            await App.TalkPdfService(dict, discorso.Pdf, discorso.DiId.ToString()+".pdf");


        }

        void DetailClick(object sender, EventArgs args)
        {
            // Setting SelectedItem makes the list raise its selection-changed event, just as a tap
            // on the row would.
            ListaDiscorsi.SelectedItem = ((Button)sender).CommandParameter as Discorso;
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Clearing SelectedItem inside this handler raises the event again with null, and this
            // check ignores that second call.
            if (args.SelectedItem != null)
            {
                // A coordinator in the long list either opens an OratoreView for the outline or
                // hands it to ItemSelected.
                if (IsLongList && IsCoordinatore)
                {
                    if (ItemSelected == null)
                    {
                        await Navigation.PushAsync(new OratoreView(null, (Discorso)args.SelectedItem));
                        ListaDiscorsi.SelectedItem = null;
                    }
                    else
                        ItemSelected((Discorso)args.SelectedItem); 
                    // On a phone the selection is always cleared. On other idioms it stays
                    // highlighted after the ItemSelected callback runs.
                    if (Device.Idiom == TargetIdiom.Phone)
                        ListaDiscorsi.SelectedItem = null;

                }
                else
                {
                    if (App.Admin || IsCoordinatore || IsOratore)
                    {
                        // The short list holds OratoreDiscorso items, the ones returned by
                        // ListaDiscorsiOratore. The selection is cleared before the sheet so the
                        // same row can be tapped again.
                        OratoreDiscorso oratoreDiscorso = args.SelectedItem as OratoreDiscorso;
                        ListaDiscorsi.SelectedItem = null;
                        string msgDelete = "Elimina Schema N." + oratoreDiscorso.Numero.ToString();
                        string msgCantico = "Imposta Cantico";

                        var answer = await DisplayActionSheet("Scegli opzione", "Annulla", null, new string[] { msgDelete, msgCantico });
                        // The answer is matched against the exact strings built above; "Annulla"
                        // or dismissing the sheet matches neither, so nothing happens.
                        if (answer == msgDelete)
                        {
                            App.realmDataStore.EliminaDiscorsoDaOratore(oratoreDiscorso);
                        }
                        if (answer == msgCantico)
                        {
                            await PopupNavigation.Instance.PushAsync(new ImpostaCanticoView(oratoreDiscorso), true);
                        }
                    }
                    ListaDiscorsi.SelectedItem = null;

                }
            }

        }

        public ICommand SearchCommand
        {
            get
            {
                // The command is created once and cached in _searchCommand. It searches only for a
                // signed-in user who is not a Collaboratore.
                return _searchCommand ?? (_searchCommand = new Command<string>((string searchText) =>
                {
                    if (App.OrId != null && !App.Collaboratore)
                        ListaDiscorsi.ItemsSource = App.realmDataStore.ListaDiscorsiSearch(searchText);
                }));
            }
        }

        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the search text restores the full list. Non-empty text does nothing here,
            // because searching is left to SearchCommand.
            if (e.NewTextValue == null || e.NewTextValue.Length == 0)
            {
                if (App.OrId != null && !App.Collaboratore)
                    ListaDiscorsi.ItemsSource = App.realmDataStore.ListaDiscorsi(true);
            }
        }

        bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private async void Handle_SalvaClicked(object sender, EventArgs e)
        {
            // An empty mail field skips validation, so the address can be cleared.
            if(EntryMail.Text != null && EntryMail.Text.Length > 0)
            {
                if(!IsValidEmail(EntryMail.Text))
                {
                    await DisplayAlert("Attenzione", "Mail non valida", "Ok");
                    return;
                }
            }

            // Asks for confirmation only when this Oratore is being made coordinator while a
            // different Oratore already holds the role.
            if(SwitchCoord.IsToggled && Oratore.Congregazione.Coordinatore != null && Oratore.OrId != Oratore.Congregazione.Coordinatore.OrId)
            {
                var answerCambio = await DisplayActionSheet("Cambiare l'Admin della Congregazione?\nIl precedente Admin sarà impostato automaticamente come Assistente", "Annulla", null, new string[] { "Cambia Admin" });
                if (answerCambio != "Cambia Admin")
                    return;
            }

            // AggiornaOratore reports success as a bool. On success the title is refreshed from
            // Nominativo.
            if (App.realmDataStore.AggiornaOratore(Oratore, EntryNome.Text, EntryCognome.Text, EntryTelefono.Text, EntryMail.Text, SwitchSM.IsToggled, SwitchAnziano.IsToggled, SwitchCoord.IsToggled, SwitchII.IsToggled, SwitchAssistente.IsToggled    ))
            {
                Title = Oratore.Nominativo;
                await DisplayAlert(Oratore.Nome + " " + Oratore.Cognome, "Dati salvati con successo", "Ok");
            }
            else
                await DisplayAlert(Oratore.Nome + " " + Oratore.Cognome, "Errore nel salvataggio dei dati", "OK");

            // Saving is hidden again after every attempt, whether it succeeded or failed.
            IsSave = false;

            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);
        }

        async void Handle_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NuovoDiscorsoView(Oratore));
        }

        async void Handle_ClickedCambiaCongregazione(object sender, EventArgs e)
        {
            // A coordinator cannot change congregation until another Oratore is made coordinator.
            if(Oratore.IsCoordinatore)
            {
                await DisplayAlert("Attenzione", "Non è possibile cambiare la congregazione di un Admin. Impostare prima un nuovo Admin", "Ok");
                return;
            }
            await PopupNavigation.Instance.PushAsync(new CambioCongregazioneView(Oratore), true);
        }

        async void Handle_ClickedEliminato(object sender, EventArgs e)
        {
            if (TestoEliminato.Equals("Nascondi Oratore"))
            {
                if(Oratore.IsAdmin)
                {
                    await DisplayAlert("Attenzione", "Non è possibile nascondere un Admin.", "Ok");
                    return;
                }

                // When ControllaEliminabilitaOratore returns false, a warning line is added to the
                // confirmation prompt.
                bool eliminabile = App.realmDataStore.ControllaEliminabilitaOratore(Oratore);

                var answer = await DisplayActionSheet("Nascondere l'Oratore dalle liste presenti nell'App?"+ (eliminabile ? "" : "\nSono in programma discorsi futuri che verranno ELIMINATI."), "Annulla", null, new string[] { "Nascondi Oratore" });
                if (answer == "Nascondi Oratore")
                {
                    // ImpostaVisibilitaOratore with true hides the Oratore and with false restores
                    // it; the button text is then switched to the opposite action.
                    App.realmDataStore.ImpostaVisibilitaOratore(Oratore, true);
                    TestoEliminato = "Ripristina Oratore";
                }
            }
            else
            {
                var answer = await DisplayActionSheet("Ripristinare l'Oratore nelle liste presenti nell'App?", "Annulla", null, new string[] { "Ripristina Oratore" });
                if (answer == "Ripristina Oratore")
                {
                    App.realmDataStore.ImpostaVisibilitaOratore(Oratore, false);
                    TestoEliminato = "Nascondi Oratore";
                }
            }
            // TestoEliminato is an auto-property, so this notification is what updates the button
            // text.
            OnPropertyChanged("TestoEliminato");

        }

        async void Handle_Preferenze(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new PreferenzeOratore(Oratore));
        }

        private void Handle_ToggledSM(object sender, ToggledEventArgs e)
        {
            // SM and Anziano exclude each other, and when both are off II is switched on.
            if(SwitchSM.IsToggled)
                SwitchAnziano.IsToggled = false;

            if (!SwitchAnziano.IsToggled && !SwitchSM.IsToggled)
                SwitchII.IsToggled = true;
            SetSave();
        }

        private void Handle_ToggledAnziano(object sender, ToggledEventArgs e)
        {
            if (SwitchAnziano.IsToggled)
                SwitchSM.IsToggled = false;

            if (!SwitchAnziano.IsToggled && !SwitchSM.IsToggled)
                SwitchII.IsToggled = true;
            SetSave();

        }

        private void Handle_ToggledII(object sender, ToggledEventArgs e)
        {
            // Turning II off forces Anziano on, which keeps at least one of the three switches
            // set.
            if (!SwitchII.IsToggled)
                SwitchAnziano.IsToggled = true;
            SetSave();
        }

        private async void Handle_ToggledAssistente(object sender, ToggledEventArgs e)
        {
            // Admin and Assistente exclude each other; the switch is turned back off before the
            // warning is shown.
            if(SwitchCoord.IsToggled && SwitchAssistente.IsToggled)
            {
                SwitchAssistente.IsToggled = false;
                await DisplayAlert("Attenzione", "L'Admin non può essere contemporaneamente Assistente.", "Ok");
                return;
            }
            SetSave();
        }

        private async void Handle_ToggledCoord(object sender, ToggledEventArgs e)
        {
            if (!SwitchCoord.IsToggled)
            {
                // The current coordinator of the congregation cannot be unset here, because the
                // congregation must keep one until someone else is named.
                if (Oratore.OrId == Oratore.Congregazione?.Coordinatore?.OrId)
                {
                    SwitchCoord.IsToggled = true;
                    await DisplayAlert("Attenzione", "La Congregazione deve avere un Admin.\nPer sostituirlo occorre nominare Admin un altro Oratore.", "Ok");
                    return;
                }
            }
            if (SwitchCoord.IsToggled)
                SwitchAssistente.IsToggled = false;
            SetSave();
        }

        void SetSave()
        {
            // Saving is offered only while both name and surname are non-empty; every switch and
            // text handler ends by calling this method.
            IsSave = EntryNome.Text != null && EntryNome.Text.Length > 0 && EntryCognome.Text != null && EntryCognome.Text.Length > 0;

            if (!IsSave && ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Remove(MenuSalva);

            if (IsSave && !ToolbarItems.Contains(MenuSalva))
                ToolbarItems.Add(MenuSalva);
        }

        private void Handle_OratChanged(object sender, TextChangedEventArgs e)
        {
            SetSave();
        }

        public ICommand RefreshCommand
        {
            get
            {
                // A new Command is returned on each read. It resends "LoadRealmOK" so the
                // constructor's subscription handler refills the list, but only when vRealmDb
                // exists.
                return new Command(() =>
                {

                    IsRefreshing = true;

                    if (App.realmDataStore.vRealmDb != null)
                        MessagingCenter.Send(App.realmDataStore, "LoadRealmOK");

                    IsRefreshing = false;
                });
            }
        }

        async void Handle_Tapped(object sender, EventArgs e)
        {
            string accessoOratore = await DisplayActionSheet("Codice Accesso Oratore", "Annulla", null, new string[] { "Copia Credenziali di Accesso", "Genera Promemoria Credenziali di Accesso" });
            
            // The copied text has the form "User: <code>\nPassword: <password>", taken from
            // EntryCode and StrongPassword.
            if (accessoOratore == "Copia Credenziali di Accesso")
                await Xamarin.Essentials.Clipboard.SetTextAsync("User: " + EntryCode.Text + "\nPassword: " + Oratore.StrongPassword);
            else if (accessoOratore == "Genera Promemoria Credenziali di Accesso")
                GeneraCredenziali();
        }

        async void GeneraCredenziali()
        {
            // Builds the reminder only while realmDataStore reports a connection; otherwise the
            // tap does nothing.
            if(App.realmDataStore.IsConnect)
            {
                // These named fields are sent to TalkPdfService, which the page calls with the
                // service and document names from Settings.
                Dictionary<string, string> dict = new Dictionary<string, string>
                {
                    { "Oratore", Oratore.Nominativo},
                    { "User", EntryCode.Text},
                    { "Password", Oratore.StrongPassword},
                    { "document", Settings.TALK_ACCOUNT_PDF_NAME},
                    { "readonly", "y" },
                    { "Congregazione", App.Congregazione.Nome }
                };

                await PopupNavigation.Instance.PushAsync(new LoadingView(true), true);
                await App.TalkPdfService(dict, Settings.TALK_DOCUMENT_PDF_SERVICE, Settings.TALK_ACCOUNT_PDF_NAME);
            }
        }

        ICommand _searchCommand;

        async void Handle_ClickedDefinitivo(object sender, EventArgs e)
        {
            var answerElimina = await DisplayActionSheet("Eliminare definitivamente l'Oratore nascosto?", "Annulla", null, new string[] { "Elimina Oratore" });

            if (answerElimina == "Elimina Oratore")
            {
                // After EliminaOratore removes the hidden Oratore, the page pops, since it has
                // nothing left to show.
                App.realmDataStore.EliminaOratore(Oratore);
                await Navigation.PopAsync();
            }
        }

        async void Handle_ClickedAdmin(object sender, EventArgs e)
        {
            var answerAdmin = await DisplayActionSheet("Impostare l'oratore come Admin dell'App?", "Annulla", null, new string[] { "Rendi Admin App" });

            if (answerAdmin == "Rendi Admin App")
            {
                // After SetAppAdmin the page pops, and reopening the Oratore shows flags computed
                // from the new state.
                App.realmDataStore.SetAppAdmin(Oratore);
                await Navigation.PopAsync();
            }
        }
    }
}
