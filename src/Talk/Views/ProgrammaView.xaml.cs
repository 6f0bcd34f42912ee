/*
 * Shows a congregation's talk schedule on a calendar, with a segmented control choosing the
 * internal (segment 0) or external (segment 1) programme list. The "LoadRealmOK" message sets the
 * page up: it works out the user's role, picks which segmented control is live, fills the speaker
 * picker, caches the internal and external date lists and then calls Query. Query reads the
 * selected date and segment, loads that day's programmes from App.realmDataStore into the matching
 * ListView, repaints the calendar marks from the cached date list and sets the presence and
 * provisional flags the XAML binds to. Arrow, date and notification handlers move the calendar and
 * then call Query. Create, confirm and delete handlers write through the store first and then call
 * Query, so the list reflects the change.
 */
using System;
using System.Runtime.CompilerServices;
using Plugin.Calendars.Abstractions;
using Realms;
using Rg.Plugins.Popup.Extensions;
using SegmentedControl.FormsPlugin.Abstractions;
using Talk.Models;
using Talk.Services;
using Talk.Utils;
using Device = Xamarin.Forms.Device;
using File = System.IO.File;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using XamForms.Controls;
using System.Collections;
using System.Windows.Input;
using System.Globalization;

namespace Talk.Views
{
    public partial class ProgrammaView : ContentPage
    {
        /// <summary>
        /// Backing fields for the notifying properties below; writing a field directly skips
        /// OnPropertyChanged, so bound XAML would not refresh.
        /// </summary>
        public bool _isPdf = false;
        public bool _isExcel = false;
        public bool _isSave = false;
        public bool _isPersonal = false;
        private bool _isPresente = false;
        private bool _isCongresso = false;
        private bool _isVisita = false;
        private bool _isProvvisorioEsterno = false;
        private bool _isProvvisorioInterno = false;
        private bool _isProvvisorio = false;
        private bool _isSegment1 = false;
        private bool _isSegment2 = false;

        /// <summary>
        /// Date lists are filled only by the "LoadRealmOK" handler, and Query reads them to draw
        /// calendar marks without a store call; until a load arrives they stay empty, so Query
        /// draws no marks.
        /// </summary>
        private IEnumerable<Programma> ListaDateInterna = new List<Programma>();
        private IEnumerable<Programma> ListaDateEsterna = new List<Programma>();

        /// <summary>
        /// Plain auto properties with no notification; Query raises "IsInterno" and "IsEsterno"
        /// itself after assigning them.
        /// </summary>
        public bool IsEsterno { get; set; }
        public bool IsInterno { get; set; }
        public bool IsPrenotazioni { get; set; }
        public string Sorvegliante { get; set; }
        public bool IsPdf
        {
            get { return _isPdf; }
            set
            {
                _isPdf = value;
                OnPropertyChanged("IsPdf");
            }
        }
        public bool IsExcel
        {
            get { return _isExcel; }
            set
            {
                _isExcel = value;
                OnPropertyChanged("IsExcel");
            }
        }
        public bool IsSave
        {
            get { return _isSave; }
            set
            {
                _isSave = value;
                OnPropertyChanged("IsSave");
            }
        }
        public bool IsNotPersonal { get; set; }
        /// <summary>
        /// Setting IsPersonal also sets IsNotPersonal to its opposite and raises both, so bindings
        /// to either flag stay in step.
        /// </summary>
        public bool IsPersonal
        {
            get { return _isPersonal; }
            set
            {
                _isPersonal = value;
                IsNotPersonal = !_isPersonal;
                OnPropertyChanged("IsPersonal");
                OnPropertyChanged("IsNotPersonal");
            }
        }
        public IList<Oratore> ListaOratori { get; set; }
        public string DeleteMessage { get; set; }
        /// <summary>
        /// IsPresente's setter raises "IsAssente" as well, but Query assigns IsAssente only
        /// afterwards and raises it again then.
        /// </summary>
        public bool IsAssente { get; set; }
        public bool IsPresente
        {
            get { return _isPresente; }
            set
            {
                _isPresente = value;
                OnPropertyChanged("IsPresente");
                OnPropertyChanged("IsAssente");
            }
        }

        public bool IsCongresso
        {
            get { return _isCongresso; }
            set
            {
                _isCongresso = value;
                OnPropertyChanged("IsCongresso");
            }
        }
        public bool IsVisita
        {
            get { return _isVisita; }
            set
            {
                _isVisita = value;
                OnPropertyChanged("IsVisita");
            }
        }
        public bool IsProvvisorioEsterno
        {
            get { return _isProvvisorioEsterno; }
            set
            {
                _isProvvisorioEsterno = value;
                OnPropertyChanged("IsProvvisorioEsterno");
            }
        }

        public bool IsProvvisorioInterno
        {
            get { return _isProvvisorioInterno; }
            set
            {
                _isProvvisorioInterno = value;
                OnPropertyChanged("IsProvvisorioInterno");
            }
        }
        public bool IsProvvisorio
        {
            get { return _isProvvisorio; }
            set
            {
                _isProvvisorio = value;
                OnPropertyChanged("IsProvvisorio");
            }
        }
        public bool IsSegment1
        {
            get { return _isSegment1; }
            set
            {
                _isSegment1 = value;
                OnPropertyChanged("IsSegment1");
            }
        }
        public bool IsSegment2
        {
            get { return _isSegment2; }
            set
            {
                _isSegment2 = value;
                OnPropertyChanged("IsSegment2");
            }
        }
        public bool IsCoordinatore { get; set; }
        public bool IsOratore { get; set; }
        public Oratore Oratore { get; set; }
        public string NomeCoordinatoreAttesa { get; set; }

        public List<string> ListaPulsanti { get; set; }
        /// <summary>
        /// Points at either ListaProgrammaInterno or ListaProgrammaEsterno from the XAML; every
        /// load or clear of items goes through this reference, so Query reassigns it before setting
        /// ItemsSource.
        /// </summary>
        private ListView ListaProgramma { get; set; }
        /// <summary>
        /// Points at SegControl1 or SegControl2. Its SelectedSegment is compared as text: "0" is
        /// internal, "1" is external, and "2" or "3" turn off saving.
        /// </summary>
        public SegmentedControl.FormsPlugin.Abstractions.SegmentedControl SegControl { get; set; }
        public ProgrammaView()
        {
            InitializeComponent();

            SegControl = SegControl1;
            Calendar.SelectedDate = DateTime.Now;

            IsSegment1 = false;
            IsSegment2 = false;
            IsPersonal = false;
            IsNotPersonal = true;
            // Evaluated once here from the initial segment; later segment changes do not update
            // IsPdf in the code shown.
            IsPdf = SegControl.SelectedSegment.ToString().Equals("0");
            IsExcel = true;

            ListaPulsanti = new List<string>();
            ListaPulsanti.Add("Imposta come Assemblea/Congresso");
            ListaPulsanti.Add("Imposta come Visita del Sorvegliante");
            ListaPulsanti.Add("Imposta come Evento Speciale");

            Oratore = App.Oratore;
            IsInterno = false;
            IsEsterno = false;
            // Both flags are false at this point, so the page starts with the external ListView as
            // the active list.
            ListaProgramma = IsInterno ? ListaProgrammaInterno : ListaProgrammaEsterno;

            IsCoordinatore = false;
            IsOratore = true;
            IsSave = false;

            // The page is its own binding source, which is why the properties above raise
            // OnPropertyChanged.
            BindingContext = this;

            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmOK", item =>
            {
                // Role cascade: a collaborator is never coordinator; otherwise an admin always is;
                // otherwise the user is coordinator when the congregation's coordinator has the
                // same OrId as App.OrId; otherwise, with a congregation loaded, the speaker's
                // IsAssistente decides; with no congregation the result is false. For example, a
                // non-admin whose coordinator has a different OrId but whose Oratore.IsAssistente
                // is true becomes coordinator.
                IsCoordinatore = App.Collaboratore ? false : App.Admin ? true : App.Congregazione != null && App.OrId != null && App.Congregazione.Coordinatore != null && App.Congregazione.Coordinatore.OrId.Equals(App.OrId) ? true : App.Congregazione != null ? App.Oratore.IsAssistente : false;
                IsOratore = !IsCoordinatore;
                // For non-collaborators exactly one of the two flags is true, because IsOratore is
                // the negation of IsCoordinatore. SegControl2 is used only when the circoscrizione
                // has Prenotazione and the user is coordinator. A collaborator gets neither, and
                // SegControl keeps its previous value.
                IsSegment1 = !App.Collaboratore && (!App.Circoscrizione.Prenotazione || IsOratore);
                IsSegment2 = !App.Collaboratore && App.Circoscrizione.Prenotazione && IsCoordinatore;
                if (IsSegment1) SegControl = SegControl1;
                if (IsSegment2) SegControl = SegControl2;

                Oratore = App.Oratore;
                Sorvegliante = App.Circoscrizione.Sorvegliante;
                OnPropertyChanged("Oratore");
                OnPropertyChanged("IsCoordinatore");
                OnPropertyChanged("IsOratore");

                if (App.Congregazione != null)
                {
                    LabelTitle.Text = App.Congregazione.Nome;
                    OnPropertyChanged("Title");
                }
                else
                {
                    LabelTitle.Text = "Programma";
                }
                // The speaker list is loaded even for collaborators, but only non-collaborators
                // get it in the picker.
                ListaOratori = App.realmDataStore.ListaOratoriCongregazione(App.Congregazione).ToList();
                if (!App.Collaboratore)
                {
                    PickerOratori.ItemsSource = ListaOratori.ToList();
                }
                // A plain speaker starts with the picker preselected on their own record and the
                // personal query run.
                if (!IsCoordinatore && !App.Collaboratore)
                {
                    PickerOratori.SelectedItem = Oratore;
                    QueryPersonal();
                }
                IsPrenotazioni = false;
                OnPropertyChanged("IsPrenotazioni");
                QueryPrenotation();

                // Both date lists are fetched once per load with the current role and speaker.
                // Query only reuses them, so calendar marks reflect the state of the last load.
                ListaDateInterna = App.realmDataStore.ListaDateSearch(App.Congregazione, true, IsCoordinatore, Oratore);
                ListaDateEsterna = App.realmDataStore.ListaDateSearch(App.Congregazione, false, IsCoordinatore, Oratore);

                // Runs last so that Query sees the roles, SegControl and cached date lists set
                // above.
                Query();
            });

            MessagingCenter.Subscribe<string>(this, "Query", item =>
            {
                Query();
            });

            // On a failed load the page falls back to speaker-only mode. It empties whichever
            // ListView ListaProgramma currently points to and removes every calendar mark.
            MessagingCenter.Subscribe<RealmDataStore>(this, "LoadRealmKO", item =>
            {
                Title = "Programma";
                IsOratore = true;
                IsCoordinatore = false;
                IsSegment1 = false;
                IsSegment2 = false;
                OnPropertyChanged("IsOratore");
                OnPropertyChanged("IsCoordinatore");
                ListaProgramma.ItemsSource = null;

                Calendar.SpecialDates.Clear();
                Calendar.RaiseSpecialDatesChanged();
            });

            MessagingCenter.Subscribe<string, DateTime>(this, "SelectDate", (s, data) =>
            {
                // StartDate moves the visible month as well, so the date shows even when it lies
                // outside the month on screen.
                Calendar.StartDate = data;
                Calendar.SelectedDate = data;
                Query();

            });

            MessagingCenter.Subscribe<string>(this, "SelectDateNotify", (dataNotifica) =>
            {
                // Asks for a reload before jumping to the notified date. The payload must be
                // exactly eight digits in yyyyMMdd form, or ParseExact throws.
                MessagingCenter.Send<string>("ReloadRealm", "ReloadRealm");
                Calendar.StartDate = DateTime.ParseExact(dataNotifica, "yyyyMMdd",CultureInfo.InvariantCulture);
                Calendar.SelectedDate = Calendar.StartDate;
                Query();
            });

            MessagingCenter.Subscribe<string>(this, "SelectTabNotify", (tab) =>
            {
                // The payload is the segment index as text; int.Parse throws on anything
                // non-numeric.
                SegControl.SelectedSegment = int.Parse(tab);
            });

        }
        /// <summary>
        /// Moves forward one month while keeping the weekday. Subtracting the two DayOfWeek values
        /// gives a shift between -6 and +6 days. For example, if a Sunday (0) becomes a Wednesday
        /// (3) after AddMonths, the shift is 0 - 3 = -3, back to the Sunday before. The result can
        /// therefore fall in an adjacent month.
        /// </summary>
        void Handle_RightArrowClicked(System.Object sender, XamForms.Controls.DateTimeEventArgs e)
        {
            var dayOfWeek = Calendar.SelectedDate.Value.DayOfWeek;
            this.Calendar.SelectedDate = Calendar.SelectedDate.Value.AddMonths(1);
            this.Calendar.SelectedDate = Calendar.SelectedDate.Value.AddDays(dayOfWeek - Calendar.SelectedDate.Value.DayOfWeek);
            Query();
        }

        /// <summary>
        /// Mirror of the right arrow: goes back one month, then applies the same weekday
        /// correction.
        /// </summary>
        void Handle_LeftArrowClicked(System.Object sender, XamForms.Controls.DateTimeEventArgs e)
        {
            var dayOfWeek = Calendar.SelectedDate.Value.DayOfWeek;
            this.Calendar.SelectedDate = Calendar.SelectedDate.Value.AddMonths(-1);
            this.Calendar.SelectedDate = Calendar.SelectedDate.Value.AddDays(dayOfWeek - Calendar.SelectedDate.Value.DayOfWeek);
            Query();
        }

        void Handle_DateClicked(System.Object sender, XamForms.Controls.DateTimeEventArgs e)
        {
            // Same save rule as in Query, which recomputes it straight after; the save action
            // needs a coordinator, a selected date and a segment other than "2" or "3".
            IsSave = IsCoordinatore && Calendar.SelectedDate != null && Calendar.SelectedDates.Count > 0 && !SegControl.SelectedSegment.ToString().Equals("2") && !SegControl.SelectedSegment.ToString().Equals("3");

            Query();
        }

        /// <summary>
        /// Refreshes everything tied to the selected date and segment; every handler on the page
        /// that changes data or the date ends by calling it.
        /// </summary>
        void Query()
        {
            IsProvvisorioEsterno = IsProvvisorioInterno =IsProvvisorio= false;

            IsSave = IsCoordinatore && Calendar.SelectedDate != null && Calendar.SelectedDates.Count > 0 && !SegControl.SelectedSegment.ToString().Equals("2") && !SegControl.SelectedSegment.ToString().Equals("3");

            // With no date selected, only the current list is emptied and the marks are left as
            // they were.
            if (Calendar.SelectedDates.Count <= 0)
            {
                ListaProgramma.ItemsSource = new List<Programma>();
                return;
            }
            // Without a user id nothing is queried, and the flags keep the values reset above.
            if (App.OrId == null) return;
            // Any segment other than "0" or "1" leaves both flags false, so the external ListView
            // is chosen on the next line.
            IsInterno = SegControl.SelectedSegment.ToString().Equals("0"); //0 - Interna
            IsEsterno = SegControl.SelectedSegment.ToString().Equals("1"); //1 - Esterna

            ListaProgramma = IsInterno ? ListaProgrammaInterno : ListaProgrammaEsterno;

            OnPropertyChanged("IsInterno");
            OnPropertyChanged("IsEsterno");

            var date = Calendar.SelectedDate.Value;
            // Drops the time of day. The new DateTime has Unspecified kind, so converting it to
            // DateTimeOffset applies the local offset.
            var giorno = (DateTimeOffset)new DateTime(date.Year, date.Month, date.Day);

            IEnumerable<Programma> lista = App.realmDataStore.ListaProgrammaSearch(App.Congregazione, giorno, IsInterno, IsCoordinatore, Oratore);
            ListaProgramma.ItemsSource = lista;

            IEnumerable<Programma> listaDate = IsInterno ? ListaDateInterna : ListaDateEsterna;

           
            // Marks are rebuilt from scratch on each call, so a mark from the other segment never
            // lingers.
            Calendar.SpecialDates.Clear();

            foreach (var item in listaDate)
            {
                // Teal text marks standard or extra programmes and maroon marks the rest;
                // provisional entries get the to-be-confirmed background.
                Calendar.SpecialDates.Add(new SpecialDate(item.Data.DateTime.AddHours(2))
                {
                    Selectable = true,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = (item.IsStandard || item.IsExtra) ? Color.Teal : Color.Maroon,
                    BackgroundColor = item.IsProvvisorio ? Settings.COLORE_DA_CONFERMARE : Calendar.DatesBackgroundColor
                });
            }
            Calendar.RaiseSpecialDatesChanged();
            // In the external view, marks with equal dates share the provisional colour. Only
            // neighbours are compared, so this needs same-date marks to sit next to each other.
            // For example, with A (normal) then B (provisional) on one date, B turns A
            // provisional. A later C on that date still has A as previous, so C turns provisional
            // too.
            if (IsEsterno)
            {
                SpecialDate previous = null;
                foreach (var current in Calendar.SpecialDates.ToList())
                {
                    //GROUP BY DATE
                    if (previous == null || current.Date != previous.Date)
                    {
                        previous = current;
                    }
                    else if (previous.BackgroundColor == Settings.COLORE_DA_CONFERMARE)
                    {
                        current.BackgroundColor = Settings.COLORE_DA_CONFERMARE;
                    }
                    else if (current.BackgroundColor == Settings.COLORE_DA_CONFERMARE)
                    {
                        previous.BackgroundColor = Settings.COLORE_DA_CONFERMARE;
                    }
                }
            }
            //DA CONFERMARE
            IsPresente = lista != null && lista.Count() > 0;
            // An internal day is judged by its first programme alone; when that one is
            // provisional, the awaited coordinator is the external congregation's.
            if (IsPresente && IsInterno)
            {
                var programma = lista.First();
                IsProvvisorioInterno = IsProvvisorio = programma.IsProvvisorio;
                if (IsProvvisorioInterno)
                {
                    NomeCoordinatoreAttesa = programma.CongregazioneEsterna.Coordinatore.Nominativo;
                    OnPropertyChanged("NomeCoordinatoreAttesa");
                }
            }
            if (IsPresente && IsEsterno)
            {
                // An external day counts as provisional if any of its programmes is.
                foreach (var programma in lista)
                {
                    if (programma.IsProvvisorio)
                    {
                        IsProvvisorioEsterno = IsProvvisorio = true;
                    }
                }

            }



            IsAssente = !IsPresente;

            OnPropertyChanged("IsAssente");
            // With nothing on the day, neither list is marked active.
            if (IsAssente)
            {
                IsEsterno = false;
                IsInterno = false;
            }

            // A day that already has an internal programme cannot take another save.
            if (IsInterno && lista.Count() > 0) IsSave = false;




        }
        /// <summary>
        /// Creates a placeholder day with no speaker or talk. The button's CommandParameter is
        /// matched by substring against the texts in ListaPulsanti; for example, "Imposta come
        /// Visita del Sorvegliante" contains "Visita" and sets IsVisita.
        /// </summary>
        private  void Handle_Clicked(object sender, System.EventArgs e)
        {
            Button pulsante = sender as Button;
            var isVisita = false; var isCongresso = false; var isSpeciale = false;
            if (pulsante.CommandParameter.ToString().Contains("Visita")) isVisita = true;
            if (pulsante.CommandParameter.ToString().Contains("Congresso")) isCongresso = true;
            if (pulsante.CommandParameter.ToString().Contains("Speciale")) isSpeciale = true;
            var vRealmDb = App.realmDataStore.vRealmDb;
            // The Realm write transaction must be committed before Query so that the new row
            // appears in the search.
            var transaction = vRealmDb.BeginWrite();
            var programma = new Programma
            {
                Discorso = null,
                Congregazione = App.Congregazione,
                Data = Calendar.SelectedDate.Value,
                CongregazioneEsterna = App.Congregazione,
                Oratore = null,
                IsCongresso = isCongresso,
                IsVisita = isVisita,
                IsSpeciale = isSpeciale,
                IsStandard = false
            };
            vRealmDb.Add(programma);
            transaction.Commit();
            Query();

        }

        async void Handle_AggiungiClickedAsync(object sender, System.EventArgs e)
        {
            // Only segment "0" counts as internal; any other segment opens the form in external
            // mode.
            IsInterno = SegControl.SelectedSegment.ToString().Equals("0"); //0 - Interna esiste nella congregazione
            IsEsterno =  !IsInterno; //1 - Esterna non esiste nella congregazione
            // A phone pushes the form directly, while other idioms push the split tablet page.
            // Passing null as the programme opens the form for a new appointment.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                await Navigation.PushAsync(new AppuntamentoView(IsInterno, Calendar.SelectedDate.Value, null, IsCoordinatore));
            }
            else
            {
                await Navigation.PushAsync(new Tablet.AppuntamentoTabletView(IsInterno, Calendar.SelectedDate.Value, null, IsCoordinatore));
            }
        }

        /// <summary>
        /// Confirms in the store first, then notifies the congregation's coordinator with a tag of
        /// coordinator code plus circoscrizione code and tab "0". Mail, user name and password are
        /// appended only when the coordinator has a mail address.
        /// </summary>
        async void ConfermaProgramma(Programma programma)
        {
            App.realmDataStore.ConfermaProgramma(programma);
            //Notifica al Coordinatore
            Dictionary<string, string> param = new Dictionary<string, string>
            {
                {"tag", programma.Congregazione.Coordinatore.Codice+"-"+App.CodCircoscrizione},
                {"titolo","Discorso Confermato "+programma.Oratore.Nominativo},
                {"messaggio",programma.Congregazione.Nome+"\n"+programma.DataDiscorso+" N."+programma.Discorso.Numero},
                {"tab", "0"},
                {"data", programma.DataDiscorsoSQL }
            };
            if (!String.IsNullOrEmpty(programma.Congregazione.Coordinatore.Mail))
            {
                param.Add("mail", programma.Congregazione.Coordinatore.Mail);
                param.Add("codice", programma.Congregazione.Coordinatore.UserName);
                param.Add("password", programma.Congregazione.Coordinatore.StrongPassword);
            }
            await App.TalkNotificationService(param, Settings.TALK_NOTIFICATION_SERVICE);

            // When the speaker is the coordinator, the single notice above already reached them,
            // so the speaker notice is skipped.
            if (programma.Oratore.OrId == programma.Congregazione.Coordinatore.OrId) { Query(); return; }
            //Notifica a Oratore
            param = new Dictionary<string, string>
            {
                {"tag", programma.Oratore.Codice+"-"+App.CodCircoscrizione},
                {"titolo","Discorso Confermato "+programma.Oratore.Nominativo},
                {"messaggio",programma.Congregazione.Nome+"\n"+programma.DataDiscorso+" N."+programma.Discorso.Numero},
                {"tab", "1"},
                {"data", programma.DataDiscorsoSQL }
            };
            if (!String.IsNullOrEmpty(programma.Oratore.Mail))
            {
                param.Add("mail", programma.Oratore.Mail);
                param.Add("codice", programma.Oratore.UserName);
                param.Add("password", programma.Oratore.StrongPassword);
            }
            await App.TalkNotificationService(param, Settings.TALK_NOTIFICATION_SERVICE);
            Query();
        }

        async void EliminaProgramma(Programma programma)
        {

            // Notices are sent only for a standard programme whose circoscrizione uses bookings
            // and where both congregations have bookings. Every other programme is just deleted.
            if (programma.IsStandard && App.Circoscrizione.Prenotazione && App.realmDataStore.HaPrenotazione(programma.Congregazione) && programma.CongregazioneEsterna != null && App.realmDataStore.HaPrenotazione(programma.CongregazioneEsterna))
            {
                // Returns without deleting when the external congregation has no coordinator to
                // notify.
                if (programma.CongregazioneEsterna != null && programma.CongregazioneEsterna.Coordinatore == null)
                {
                    await DisplayAlert("Eliminazione Appuntamento", "E' necessario impostare l'Admin della Congregazione " + programma.CongregazioneEsterna.Nome + " prima di eliminare il discorso", "Ok");
                    return;
                }
                var codInterno = programma.Congregazione.Coordinatore?.Codice.ToString();
                var codEsterno = programma.CongregazioneEsterna != null ? programma.CongregazioneEsterna.Coordinatore.Codice.ToString() : null;
                var utenteInterno = programma.Congregazione.Coordinatore?.UserName;
                var utenteEsterno = programma.CongregazioneEsterna != null ?programma.CongregazioneEsterna.Coordinatore.UserName : null;
                var passwordInterno = programma.Congregazione.Coordinatore?.StrongPassword;
                var passwordEsterno = programma.CongregazioneEsterna != null ? programma.CongregazioneEsterna.Coordinatore.StrongPassword : null;
                var mailInterno = programma.Congregazione.Coordinatore?.Mail;
                var mailEsterno = programma.CongregazioneEsterna != null ? programma.CongregazioneEsterna.Coordinatore.Mail : null;
                // The notice goes to the other side of the booking. From the internal view it goes
                // to the external coordinator with tab "1"; from the external view it goes to the
                // internal coordinator with tab "0".
                var codice = IsInterno ? codEsterno : codInterno;
                var mail = IsInterno ? mailEsterno : mailInterno;
                var user = IsInterno ? utenteEsterno : utenteInterno;
                var password = IsInterno ? passwordEsterno : passwordInterno;
                var tab = IsInterno ? "1":"0";
                //Notifica al Coordinatore
                Dictionary<string, string> param=new Dictionary<string, string>();
                
                    if (codice != null)
                    {
                         param = new Dictionary<string, string>
                        {

                            {"tag", codice+"-"+App.CodCircoscrizione},
                            {"titolo","Cancellazione Discorso "+programma.Oratore.Nominativo},
                            {"messaggio",programma.Congregazione.Nome+"\n"+programma.DataDiscorso+" N."+programma.Discorso.Numero},
                            {"tab", tab},
                            {"data", programma.DataDiscorsoSQL }
                        };
                        if (!String.IsNullOrEmpty(mail))
                        {
                            param.Add("mail", mail);
                            param.Add("codice", user);
                            param.Add("password", password);
                        }
                        await App.TalkNotificationService(param, Settings.TALK_NOTIFICATION_SERVICE);
                    }
                    // The speaker is told only about confirmed programmes, and only when their
                    // code differs from the coordinator just notified, so nobody gets two notices.
                    if (!programma.IsProvvisorio)
                    {
                        if (programma.Oratore.Codice.ToString() != codice)
                        {
                            //Notifica a Oratore
                             param = new Dictionary<string, string>
                            {

                                {"tag", programma.Oratore.Codice+"-"+App.CodCircoscrizione},
                                {"titolo","Cancellazione Discorso "+programma.Oratore.Nominativo},
                                {"messaggio",programma.Congregazione.Nome+"\n"+programma.DataDiscorso+" N."+programma.Discorso.Numero},
                                {"tab", "1"},
                                {"data", programma.DataDiscorsoSQL }
                            };
                            if (!String.IsNullOrEmpty(programma.Oratore.Mail))
                            {
                                param.Add("mail", programma.Oratore.Mail);
                                param.Add("codice", programma.Oratore.UserName);
                                param.Add("password", programma.Oratore.StrongPassword);
                            }
                            await App.TalkNotificationService(param, Settings.TALK_NOTIFICATION_SERVICE);
                        }
                    
                }

            }

            // Deletion comes after the notices, which still read the programme's speaker, talk and
            // congregations.
            App.realmDataStore.EliminaProgramma(programma);
            Query();
        }
        async void Handle_ProgrammaClickedPdf(object sender, System.EventArgs e)
        {
            // The PDF export passes true for both flags.
            await Handle_ProgrammaClicked(sender, e, true, true);

        }

        async void Handle_ProgrammaClickedExcel(object sender, System.EventArgs e)
        {
            // The Excel export passes false, with a second flag that is true only when segment "0"
            // is selected.
            await Handle_ProgrammaClicked(sender, e, false, SegControl.SelectedSegment.ToString().Equals("0"));

        }


    }
}
