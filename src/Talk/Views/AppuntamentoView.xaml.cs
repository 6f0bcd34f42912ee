/*
 * A Xamarin.Forms page that creates or edits one talk appointment (a Programma) for a given date,
 * either internal or external, and writes it to the Realm database. The page is its own binding
 * context: paired Presente/Assente flags tell the XAML whether speaker, congregation and talk have
 * been chosen. VerificaSave uses those flags to decide whether the save toolbar item is shown and
 * whether it reads "Salva" or "Prenota". Tapping a field either invokes an optional callback
 * property or pushes a selection page. The chosen values come back through MessagingCenter
 * subscriptions registered in the constructor. Handle_Salva replaces any existing Programma inside
 * one write transaction, may send notifications, broadcasts "Query" and pops the page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Talk.Models;
using Realms;
using System.Collections.Generic;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppuntamentoView : ContentPage
    {
        /// <summary>
        /// Appointment date: it becomes the page title, is compared with the current time for the
        /// booking rules, and is stored on the saved Programma.
        /// </summary>
        private DateTime Data;

        /// <summary>
        /// When these callbacks are set, the tap handlers invoke them instead of pushing their own
        /// selection page. Most receive this page so the receiver can act on it.
        /// </summary>
        public Action<AppuntamentoView, Congregazione> CongSelected { get; set; }
        public Action<AppuntamentoView, DateTime, Congregazione, Congregazione, Discorso> OratoreSelected { get; set; }
        public Action<Boolean, Oratore> DiscorsoSelected { get; set; }
        /// <summary>
        /// Invoked at the very end of Handle_Salva, after this page has been popped.
        /// </summary>
        public Action CloseMaster { get; set; }

        /// <summary>
        /// Only the full constructor sets these. IsEsterno is always the opposite of IsInterno, and
        /// the two IsViewExtra flags are true only when no Programma was passed in.
        /// </summary>
        public Boolean IsInterno { get; set; }
        public Boolean IsEsterno { get; set; }
        public Boolean IsModifica { get; set; }
        public Boolean IsNuovo { get; set; }
        public Boolean IsViewExtraInterno { get; set; }
        public Boolean IsViewExtraEsterno { get; set; }

        private Oratore _oratore;
        public Programma Programma { get; set; }
        public string Tipo { get; set; }
        /// <summary>
        /// Like the other notifying properties below, the setter raises OnPropertyChanged with the
        /// property name, so the string must match the name for XAML bindings to refresh.
        /// </summary>
        public Oratore Oratore
        {
            set
            {
                _oratore = value;
                OnPropertyChanged("Oratore");
            }

            get => _oratore;
        }

        private Congregazione _congregazione;
        /// <summary>
        /// Star rating, usually 0 to 3. It is a plain auto-property with no change notification, so
        /// Handle_Clicked raises the Stella notifications itself.
        /// </summary>
        public int Valutazione { get; set; }
        public Congregazione Congregazione
        {
            set
            {
                _congregazione = value;
                OnPropertyChanged("Congregazione");
            }

            get => _congregazione;
        }

        private Discorso _discorso;
        public Discorso Discorso
        {
            set
            {
                _discorso = value;
                OnPropertyChanged("Discorso");
            }
            get => _discorso;
        }

        private Boolean _isSave;
        public Boolean IsSave
        {
            set
            {
                _isSave = value;
                OnPropertyChanged("IsSave");
            }
            get => _isSave;
        }

        private Boolean _isOratorePresente;
        /// <summary>
        /// In this file each Presente/Assente pair is always set together to opposite values;
        /// VerificaSave reads only the Presente side.
        /// </summary>
        public Boolean IsOratorePresente
        {
            set
            {
                _isOratorePresente = value;
                OnPropertyChanged("IsOratorePresente");
            }
            get => _isOratorePresente;
        }

        private Boolean _isOratoreAssente;
        public Boolean IsOratoreAssente
        {
            set
            {
                _isOratoreAssente = value;
                OnPropertyChanged("IsOratoreAssente");
            }
            get => _isOratoreAssente;
        }

        private Boolean _isCongregazionePresente;
        public Boolean IsCongregazionePresente
        {
            set
            {
                _isCongregazionePresente = value;
                OnPropertyChanged("IsCongregazionePresente");
            }
            get => _isCongregazionePresente;
        }

        private Boolean _isCongregazioneAssente;
        public Boolean IsCongregazioneAssente
        {
            set
            {
                _isCongregazioneAssente = value;
                OnPropertyChanged("IsCongregazioneAssente");
            }
            get => _isCongregazioneAssente;
        }

        private Boolean _isDiscorsoPresente;
        public Boolean IsDiscorsoPresente
        {
            set
            {
                _isDiscorsoPresente = value;
                OnPropertyChanged("IsDiscorsoPresente");
            }
            get => _isDiscorsoPresente;
        }

        private Boolean _isFeedback;
        public Boolean IsFeedback
        {
            set
            {
                _isFeedback = value;
                OnPropertyChanged("IsFeedback");
            }
            get => _isFeedback;
        }

        private Boolean _isNote;
        public Boolean IsNote
        {
            set
            {
                _isNote = value;
                OnPropertyChanged("IsNote");
            }
            get => _isNote;
        }

        private Boolean _isDiscorsoAssente;
        public Boolean IsDiscorsoAssente
        {
            set
            {
                _isDiscorsoAssente = value;
                OnPropertyChanged("IsDiscorsoAssente");
            }
            get => _isDiscorsoAssente;
        }

        /// <summary>
        /// Resource name for the first star, filled once the rating reaches 1. For example,
        /// Valutazione 2 gives filled Stella1 and Stella2 and an empty Stella3.
        /// </summary>
        public string Stella1
        {
            get
            {
                if (Valutazione >= 1)
                {
                    return "icon_star_filled";
                }
                else
                {
                    return "icon_star";
                }
            }
        }

        public string Stella2
        {
            get
            {
                if (Valutazione >= 2)
                {
                    return "icon_star_filled";
                }
                else
                {
                    return "icon_star";
                }
            }
        }

        public string Stella3
        {
            get
            {
                if (Valutazione >= 3)
                {
                    return "icon_star_filled";
                }
                else
                {
                    return "icon_star";
                }
            }
        }


        /// <summary>
        /// This constructor only loads the XAML and marks all three selections absent. It sets no
        /// BindingContext, registers no subscriptions and never calls VerificaSave.
        /// </summary>
        public AppuntamentoView()
        {
            InitializeComponent();
            IsOratoreAssente = true;
            IsOratorePresente = false;
            IsCongregazioneAssente = true;
            IsCongregazionePresente = false;
            IsDiscorsoPresente = false;
            IsDiscorsoAssente = true;
        }

        public AppuntamentoView(Boolean isInterno, DateTime data, Programma programma, Boolean isCoordinatore)
        {
            IsSave = true;
            IsNuovo = programma == null;
            IsModifica = !IsNuovo;
            // Page heading; editing an internal talk, for example, yields "Modifica Discorso
            // Interno".
            string edit = IsModifica ? "Modifica " : "";
            Tipo = isInterno ? edit + "Discorso Interno" : edit + "Discorso Esterno";
            this.Data = data;
            Programma = programma;

            this.IsInterno = isInterno;
            IsEsterno = !this.IsInterno;
            IsFeedback = false;
            // The notes field is offered only for internal talks when the caller is a coordinator.
            IsNote = this.IsInterno && isCoordinatore;
            this.IsViewExtraInterno = this.IsInterno && Programma == null;
            this.IsViewExtraEsterno = this.IsEsterno && Programma == null;
            Title = data.ToShortDateString();

            Valutazione = Programma != null ? Programma.Valutazione : 0;

            // The binding context is assigned before InitializeComponent, so XAML bindings resolve
            // against this page's own properties as soon as the page loads.
            BindingContext = this;
            InitializeComponent();
            IsOratoreAssente = true;
            IsOratorePresente = false;
            IsCongregazioneAssente = true;
            IsCongregazionePresente = false;
            IsDiscorsoPresente = false;
            IsDiscorsoAssente = true;
            // This must run after InitializeComponent because it reads MenuSalva and ToolbarItems.
            // With nothing selected yet, it removes the save item.
            VerificaSave();

            if (Programma != null)
            {
                // For internal talks the congregation shown is the visiting one, stored in
                // CongregazioneEsterna. It falls back to Congregazione when that is null, which
                // Handle_Salva produces when both sides are the same congregation.
                Congregazione = IsInterno ? (Programma.CongregazioneEsterna != null ? Programma.CongregazioneEsterna : Programma.Congregazione) : Programma.Congregazione;
                Oratore = Programma.Oratore;
                Discorso = Programma.Discorso;
                IsOratoreAssente = false;
                IsOratorePresente = true;
                IsCongregazioneAssente = false;
                IsCongregazionePresente = true;
                IsDiscorsoPresente = true;
                IsDiscorsoAssente = false;
                VerificaSave();
            }

             // Selection pages report their choice by message name. Each handler stores the value,
             // flips the matching flag pair and rechecks whether saving is possible.
             MessagingCenter.Subscribe<Oratore>(this, "Oratore", (item) =>
             {
                 Oratore = item;
                 IsOratoreAssente = false;
                 IsOratorePresente = true;
                 VerificaSave();
             });

             MessagingCenter.Subscribe<Congregazione>(this, "Congregazione", (item) =>
             {
                 Congregazione = item;
                 IsCongregazioneAssente = false;
                 IsCongregazionePresente = true;
                 VerificaSave();
             });

             MessagingCenter.Subscribe<Discorso>(this, "Discorso", (item) =>
             {
                 Discorso = item;
                 IsDiscorsoPresente = true;
                 IsDiscorsoAssente = false;
                 VerificaSave();
             });

             MessagingCenter.Subscribe<String>(this, "Cantico", (item) =>
             {
                 EntryCantico.Text = item;
             });

             // The Blank messages clear one selection each. Handle_ClickedAzzera sends all four.
             MessagingCenter.Subscribe<String>(this, "BlankOratore", (item) =>
             {
                 Oratore = null;
                 IsOratoreAssente = true;
                 IsOratorePresente = false;
                 VerificaSave();
             });

             MessagingCenter.Subscribe<String>(this, "BlankCongregazione", (item) =>
             {
                 Congregazione = null;
                 IsCongregazioneAssente = true;
                 IsCongregazionePresente = false;
                 VerificaSave();
             });

             MessagingCenter.Subscribe<String>(this, "BlankDiscorso", (item) =>
             {
                 Discorso = null;
                 IsDiscorsoAssente = true;
                 IsDiscorsoPresente = false;
                 VerificaSave();
             });

             MessagingCenter.Subscribe<String>(this, "BlankCantico", (item) =>
             {
                 EntryCantico.Text = "";
             });
         }

        /// <summary>
        /// Save is possible only when talk, congregation and speaker are all present. The label
        /// starts as "Prenota" only when circuit booking is enabled and the talk is internal. It
        /// falls back to "Salva" for the app's own congregation, for an existing Programma, for a
        /// congregation without booking, or for a past date. Example: a new internal talk next
        /// month with another booking congregation shows "Prenota"; the same talk dated yesterday
        /// shows "Salva".
        /// </summary>
        void VerificaSave()
        {
            MenuSalva.Text = App.Circoscrizione.Prenotazione && IsInterno ? "Prenota" : "Salva";
            IsSave = IsDiscorsoPresente && IsCongregazionePresente && IsOratorePresente;
            // The Contains checks keep repeated calls from removing a missing item or adding it
            // twice.
            if (!IsSave && ToolbarItems.Contains(MenuSalva)) ToolbarItems.Remove(MenuSalva);
            if (IsSave && !ToolbarItems.Contains(MenuSalva)) ToolbarItems.Add(MenuSalva);
            if (IsSave && Congregazione != null && Congregazione.CoId  == App.Congregazione.CoId) MenuSalva.Text = "Salva";
            if (IsSave && Programma != null) MenuSalva.Text = "Salva";
            if (IsSave && Congregazione != null && !App.realmDataStore.HaPrenotazione(Congregazione)) MenuSalva.Text = "Salva";
            if (IsSave && Data < DateTime.Now) MenuSalva.Text = "Salva";
        }

        /// <summary>
        /// Text edits rerun the save check so the label and toolbar stay current.
        /// </summary>
        void Handle_TestiChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            VerificaSave();
        }

        /// <summary>
        /// Ignored when editing an existing Programma. Internal talks pick a speaker coming from
        /// the selected congregation to the app's own, passing the current talk. External talks
        /// need a congregation first and pick a speaker going from the app's congregation to it,
        /// passing no talk.
        /// </summary>
        async void Handle_TappedOratore(System.Object sender, System.EventArgs e)
        {
            if (Programma == null)
            {
                if (IsInterno)
                {
                    if (OratoreSelected == null)
                    {
                        await Navigation.PushAsync(new SelezionaOratore(this, Data, Congregazione, App.Congregazione, Discorso));
                    } else
                    {
                        OratoreSelected.Invoke(this, Data, Congregazione, App.Congregazione, Discorso);
                    }
                }
                else
                {
                    if (Congregazione == null)
                    {
                        await DisplayAlert("Attenzione", "Selezionare prima una Congregazione Esterna", "Ok");
                        return;
                    }
                    if (OratoreSelected == null)
                    {
                        await Navigation.PushAsync(new SelezionaOratore(this, Data, App.Congregazione, Congregazione, null));
                    } else
                    {
                        OratoreSelected.Invoke(this, Data, App.Congregazione, Congregazione, null);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the speaker and congregation taps, this one also works while editing. External
        /// talks require a speaker before a talk can be chosen; internal ones pass the speaker even
        /// when it is null.
        /// </summary>
        async void Handle_TappedDiscorso(System.Object sender, System.EventArgs e)
        {
            if (IsInterno)
            {
                if (DiscorsoSelected == null)
                {
                    await Navigation.PushAsync(new SelezionaDiscorso(IsInterno, Oratore));
                } else
                {
                    DiscorsoSelected.Invoke(IsInterno, Oratore);
                }
            }
            else
            {
                if (Oratore == null)
                {
                    await DisplayAlert("Discorso Esterno", "Selezionare prima una Congregazione Esterna e un Oratore", "Ok");
                    return;
                }
                if (DiscorsoSelected == null)
                {
                    await Navigation.PushAsync(new SelezionaDiscorso(IsInterno, Oratore));
                } else
                {
                    DiscorsoSelected.Invoke(IsInterno, Oratore);
                }
            }
        }

        /// <summary>
        /// Ignored when editing. Internal selection passes null, while external selection passes
        /// the app's own congregation.
        /// </summary>
        async void Handle_TappedCongregazione(System.Object sender, System.EventArgs e)
        {
            if (Programma == null)
            {
                if (IsInterno)
                {

                    if (CongSelected == null)
                    {
                        await Navigation.PushAsync(new SelezionaCongregazione(this, null));
                    }
                    else
                    {
                        CongSelected.Invoke(this, null);
                    }
                }
                else
                {
                    if (CongSelected == null)
                    {
                        await Navigation.PushAsync(new SelezionaCongregazione(this, App.Congregazione));
                    } else
                    {
                        CongSelected.Invoke(this, App.Congregazione);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the extra-appointment page for this date with no existing programme, passing this
        /// page along.
        /// </summary>
        void Handle_ClickedInternoExtra(System.Object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new AppuntamentoExtraView(Data, null, this));
        }

        /// <summary>
        /// These messages go to every subscriber of these names, not just this page. Here they
        /// clear talk, congregation, speaker and song, which also hides the save item.
        /// </summary>
        void Handle_ClickedAzzera(System.Object sender, System.EventArgs e)
        {
            MessagingCenter.Send<String>("Discorso", "BlankDiscorso");
            MessagingCenter.Send<String>("Congregazione", "BlankCongregazione");
            MessagingCenter.Send<String>("Oratore", "BlankOratore");
            MessagingCenter.Send<String>("Cantico", "BlankCantico");
        }
        
        void Handle_ClickedEsternoExtra(System.Object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new AppuntamentoExtraEsternoView(Data, null, this));
        }

        /// <summary>
        /// provvisorio starts from the existing record, so editing keeps its provisional state. The
        /// booking prompt appears only under the same conditions that make VerificaSave show
        /// "Prenota": internal, booking enabled, booking congregation, future date, new record, not
        /// the app's own congregation.
        /// </summary>
        async void Handle_Salva(System.Object sender, System.EventArgs e)
        {
            Boolean provvisorio = false;
            if (Programma != null) { provvisorio = Programma.IsProvvisorio; };
            if (IsInterno && App.Circoscrizione.Prenotazione && App.realmDataStore.HaPrenotazione(Congregazione) && Data >= DateTime.Now && Programma == null && Congregazione.CoId != App.Congregazione.CoId)
            {
                // The request is addressed to the congregation's coordinator, so without one the
                // save is abandoned.
                if (Congregazione.Coordinatore == null)
                {
                    await DisplayAlert("Attenzione", "Occorre impostare un Admin per la congregazione " + Congregazione.Nome, "Ok");
                    return;
                }

                string prenotazione = "Invia Richiesta all'Admin " + Congregazione.Coordinatore.Nominativo;
                string action = null;
                // With mandatory booking, a date more than 15 days ahead offers only the request.
                // For example, 20 days ahead gives one option, 10 days ahead also offers "Conferma
                // Discorso"; without mandatory booking both are always offered.
                if (App.Circoscrizione.PrenotazioneObbligatoria)
                {
                    if (Data > DateTime.Now.AddDays(15))
                    {
                        action = await DisplayActionSheet("Scegli opzione", "Annulla", null, prenotazione);
                    } else
                    {
                        action = await DisplayActionSheet("Scegli opzione", "Annulla", null, prenotazione, "Conferma Discorso");
                    }
                } else
                {
                    action = await DisplayActionSheet("Scegli opzione", "Annulla", null, prenotazione, "Conferma Discorso");
                }

                // Cancelling or dismissing the sheet returns before anything is changed.
                if (action == null || action == "Annulla")
                {
                    return;
                }

                if (action == prenotazione) provvisorio = true;
                if (action == "Conferma Discorso") provvisorio = false;
            }

            // The save item is hidden before the awaits below so a second tap cannot start another
            // save.
            IsSave = false;
            if (!IsSave && ToolbarItems.Contains(MenuSalva)) ToolbarItems.Remove(MenuSalva);

            var dataStore = App.realmDataStore;
            var db = dataStore.vRealmDb;
            // Removing the old record and adding its replacement in one transaction means an edit
            // never leaves both or neither stored.
            var transazione = db.BeginWrite();
            if (Programma != null) db.Remove(Programma);
            // Internal talks store the app's congregation as host and the selected one as
            // CongregazioneEsterna; external talks swap the two.
            Programma nuovoProgramma = new Programma { Discorso = Discorso, Congregazione = IsInterno ? App.Congregazione : Congregazione, Data = Data, CongregazioneEsterna = IsInterno ? Congregazione : App.Congregazione, Oratore = Oratore, IsCongresso = false, IsVisita = false, IsStandard = true, IsProvvisorio = provvisorio, Valutazione = Valutazione, Note = EntryNote.Text };
            try
            {
                // Dots and commas are stripped, so "1.2" becomes 12. Empty, null or non-numeric
                // text throws, and the empty catch leaves Cantico unset without aborting the save.
                nuovoProgramma.Cantico = int.Parse(EntryCantico.Text.Replace(".", "").Replace(",", ""));
            }
            catch (Exception)
            {            
            }
            // When host and other congregation coincide, CongregazioneEsterna is cleared, so the
            // record carries a single congregation.
            if (nuovoProgramma.Congregazione.CoId == nuovoProgramma.CongregazioneEsterna.CoId )
            {
                nuovoProgramma.CongregazioneEsterna = null;
            }
            db.Add(nuovoProgramma);
            transazione.Commit();

            // Notifications are sent only for newly created appointments whose congregation has a
            // coordinator and accepts bookings.
            if (App.Circoscrizione.Prenotazione && Congregazione.Coordinatore != null && App.realmDataStore.HaPrenotazione(Congregazione) && Programma == null)
            {
                Dictionary<string, string> dati = new Dictionary<string, string>();

                // The coordinator is told only about future dates with a second congregation. In
                // this branch "tab" comes out "0" for external talks and "1" for internal ones.
                if (nuovoProgramma.CongregazioneEsterna != null && nuovoProgramma.Data > DateTime.Now)
                {
                    // The tag combines the recipient's Codice with the circuit code.
                    dati.Add("tag", Congregazione.Coordinatore.Codice + "-" + App.CodCircoscrizione);
                    dati.Add("titolo", (provvisorio ? "Prenotazione Oratore " : "Discorso Confermato ") + nuovoProgramma.Oratore.Nominativo);
                    dati.Add("messaggio", nuovoProgramma.Congregazione.Nome + "\n" + nuovoProgramma.DataDiscorso + " N." + nuovoProgramma.Discorso.Numero);
                    dati.Add("tab", IsEsterno ? "0" : nuovoProgramma.CongregazioneEsterna == null ? "0" : "1");
                    dati.Add("data", nuovoProgramma.DataDiscorsoSQL);

                    // Mail and account fields are added only when the recipient has a mail
                    // address.
                    if (!string.IsNullOrEmpty(Congregazione.Coordinatore.Mail))
                    {
                        dati.Add("mail", Congregazione.Coordinatore.Mail);
                        dati.Add("codice", Congregazione.Coordinatore.UserName);
                        dati.Add("password", Congregazione.Coordinatore.StrongPassword);
                    }

                    await App.TalkNotificationService(dati, Utils.Settings.TALK_NOTIFICATION_SERVICE);
                }

                // The speaker is told only about confirmed, future talks, and only when the
                // speaker is not the coordinator already notified above.
                if (!provvisorio && nuovoProgramma.Oratore.OrId != Congregazione.Coordinatore.OrId && nuovoProgramma.Data > DateTime.Now)
                {
                    dati = new Dictionary<string, string> {
                        { "tag", nuovoProgramma.Oratore.Codice + "-" + App.CodCircoscrizione },
                        { "titolo", "Discorso Confermato " + nuovoProgramma.Oratore.Nominativo },
                        { "messaggio", nuovoProgramma.Congregazione.Nome + "\n" + nuovoProgramma.DataDiscorso + " N." + nuovoProgramma.Discorso.Numero },
                        { "tab", IsEsterno ? "1" : nuovoProgramma.CongregazioneEsterna == null ? "0" : "1" },
                        { "data", nuovoProgramma.DataDiscorsoSQL }
                    };
                    if (!string.IsNullOrEmpty(nuovoProgramma.Oratore.Mail))
                    {
                        dati.Add("mail", nuovoProgramma.Oratore.Mail);
                        dati.Add("codice", nuovoProgramma.Oratore.UserName);
                        dati.Add("password", nuovoProgramma.Oratore.StrongPassword);
                    }

                    await App.TalkNotificationService(dati, Utils.Settings.TALK_NOTIFICATION_SERVICE);
                }
            }

            // Other pages listening for "Query" can refresh before this page closes and the
            // optional master callback runs.
            MessagingCenter.Send<String>("Nuovo", "Query");
            await Navigation.PopAsync();
            if (CloseMaster != null)
            {
                CloseMaster.Invoke();
            }
        }

        /// <summary>
        /// The button's CommandParameter holds the star number. Tapping the current rating lowers
        /// it by one, while any other star sets it: rating 3 tapping 3 gives 2, rating 1 tapping 3
        /// gives 3. The Stella notifications are needed because Valutazione raises none.
        /// </summary>
        void Handle_Clicked(object sender, System.EventArgs e)
        {
            int valutazione = int.Parse((sender as Button).CommandParameter as string);
            if (valutazione == Valutazione)
            {
                Valutazione -= 1;
            }
            else
            {
                Valutazione = valutazione;
            }
            OnPropertyChanged("Stella1");
            OnPropertyChanged("Stella2");
            OnPropertyChanged("Stella3");
            VerificaSave();
        }
    }
}
