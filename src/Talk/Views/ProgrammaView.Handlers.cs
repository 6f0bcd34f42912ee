/*
 * Event handlers for the programme page. They build PDF or Excel schedules and speaker reminders
 * by turning Programma records into a flat key/value dictionary with an index per row, then
 * sending it to App.TalkPdfService. They also show per-row action sheets that let the user delete,
 * edit, move, confirm or add the talk to a device calendar, and they open maps, phone, mail and
 * video links taken from a button's CommandParameter. The selected segment of SegControl sets the
 * mode flags IsInterno, IsEsterno, IsPersonal and IsPrenotazioni. Calendar.SelectedDate supplies
 * the start date for documents and for the appointment views. The item handlers collect the
 * writable calendars and pass them on to AggiungiEventoCalendario.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Talk.Models;
using System.Collections.Generic;
using System.Linq;
using Realms;
using Talk.Services;
using Talk.Utils;
using Rg.Plugins.Popup.Services;
using Talk.Interfaces;
using Application = Xamarin.Forms.Application;
using System.Runtime.CompilerServices;
using Plugin.Calendars;
using Plugin.Calendars.Abstractions;
using ValueChangedEventArgs = SegmentedControl.FormsPlugin.Abstractions.ValueChangedEventArgs;

namespace Talk.Views
{
    public partial class ProgrammaView : ContentPage
    {
        /// <summary>
        /// Builds a schedule document. The pdf flag picks the PDF template and service, and interni
        /// picks the internal or the external Excel layout. The user must confirm before the data
        /// is queried and sent.
        /// </summary>
        async Task Handle_ProgrammaClicked(object sender, EventArgs e, bool pdf, bool interni)
        {
            // With no data store connection the method returns without any message.
            if (App.realmDataStore.IsConnect)
            {
                // A start date is required in every mode, including personal mode, where dFilter
                // is later replaced.
                if (Calendar.SelectedDates.Count <= 0)
                {
                    await DisplayAlert("Generazione Programma Discorsi", "Selezionare una data di partenza", "Ok");
                    return;
                }

                // A null filter means every speaker is listed. Users who are not coordinator,
                // assistant or admin, when not in internal mode, see only their own talks.
                Oratore oratoreFiltro = (IsInterno || App.Oratore.IsCoordinatore || App.Oratore.IsAssistente || App.Oratore.IsAdmin) ? null : App.Oratore;

                // Keeps only the date part of the selection, so the time of day plays no role in
                // the query filter.
                DateTime? dFilter = new DateTime(Calendar.SelectedDate.Value.Year, Calendar.SelectedDate.Value.Month, Calendar.SelectedDate.Value.Day);
                bool confirmAction = false;
                // The twelve weeks stated in the message are not applied here. ListaProgrammaPdf
                // decides which rows come back.
                if (pdf)
                    confirmAction = await DisplayAlert("Programma Discorsi Interni Pdf", "Saranno generate 12 settimane a partire dalla data iniziale selezionata (" + dFilter.Value.ToShortDateString() + ")\nSuccessivamente si consiglia di editare il documento generato con Adobe per aggiungere Presidenti/Lettori", "Ok", "Annulla");
                else
                {
                    int segmento = SegControl.SelectedSegment;
                    // Segment 2 is the personal programme. The segment index is compared through
                    // its string form.
                    bool personal = segmento.ToString().Equals("2");
                    if (personal && PickerOratori.SelectedItem == null)
                    {
                        await DisplayAlert("Programma Discorsi Personali", "Selezionare un oratore", "Ok");
                        return;
                    }
                    if (personal)
                    {
                        // Personal mode ignores the calendar date. With the switch on it starts
                        // from now; otherwise it goes back five years, which is what the
                        // "disponibili nel database" wording refers to.
                        dFilter = SwitchPeriodo.IsToggled ? DateTime.Now : DateTime.Now.AddYears(-5);
                        if (PickerOratori.SelectedItem != null)
                            oratoreFiltro = PickerOratori.SelectedItem as Oratore;
                    }
                    if (interni)
                        confirmAction = await DisplayAlert("Programma Discorsi Interni Excel", "Saranno generate tutte le settimane a partire dalla data iniziale selezionata (" + dFilter.Value.ToShortDateString() + ")\nSuccessivamente si consiglia di editare il documento generato con Excel per aggiungere Presidenti/Lettori e modificare la formattazione", "Ok", "Annulla");
                    else if (personal)
                    {
                        string richiesta = SwitchPeriodo.IsToggled ? "a partire da oggi" : "disponibili nel database";
                        // When a speaker is chosen, the alert title gets that speaker's name on a
                        // second line.
                        confirmAction = await DisplayAlert("Programma Discorsi Personali Excel" + (oratoreFiltro != null ? "\n" + oratoreFiltro.Nominativo : ""), "Saranno generate tutte le settimane " + richiesta, "Ok", "Annulla");
                    }
                    else
                        confirmAction = await DisplayAlert("Programma Discorsi Esterni Excel ", "Saranno generate tutte le settimane a partire dalla data iniziale selezionata (" + dFilter.Value.ToShortDateString() + ")", "Ok", "Annulla");
                }

                // Cancelling returns before the loading popup is pushed, so no popup is left on
                // screen.
                if (!confirmAction)
                    return;

                // The loading popup is shown before the query and the document request. This
                // method does not pop it itself.
                await PopupNavigation.Instance.PushAsync(new LoadingView(true), true);
                var programmi = App.realmDataStore.ListaProgrammaPdf(App.Congregazione, dFilter, interni, oratoreFiltro);
                int i = 0;
                // Keys have the form "Field.index", one index per row. For example, the third row
                // gets "Data.2" and "Tema.2". Dictionary.Add throws on a duplicate key, so each
                // row may add each field at most once.
                Dictionary<string, string> hashMapPrenotazioni = new Dictionary<string, string>();
                foreach (Programma programma in programmi)
                {
                    // The two hours are added before the date is taken. A stored time of 23:00
                    // becomes 01:00 of the next day, so the next day's date is printed.
                    hashMapPrenotazioni.Add("Data." + i, programma.Data.DateTime.AddHours(2).ToShortDateString());

                    // Visit, congress and special rows get only a theme. No Numero or
                    // Congregazione keys are written for them.
                    if (programma.IsVisita)
                    {
                        hashMapPrenotazioni.Add("Tema." + i, programma.TeamVisita);
                    }
                    else if (programma.IsCongresso)
                    {
                        hashMapPrenotazioni.Add("Tema." + i, "Assemblea/Congresso");
                    }
                    else if (programma.IsSpeciale)
                    {
                        hashMapPrenotazioni.Add("Tema." + i, "Evento Speciale");
                    }
                    else
                    {
                        // For internal talks the visiting congregation is chosen in this order:
                        // the linked CongregazioneEsterna, then the free-text CongregazioneExtra,
                        // then Congregazione.
                        if (interni)
                            hashMapPrenotazioni.Add("Congregazione." + i, programma.CongregazioneEsterna != null ? programma.CongregazioneEsterna.Nome : (programma.CongregazioneExtra != null ? programma.CongregazioneExtra : programma.Congregazione.Nome));
                        else
                        {
                            // For external talks, Giorno and Ora are null when Congregazione is
                            // null. Dictionary accepts null values, so only the key is present.
                            hashMapPrenotazioni.Add("Congregazione." + i, programma.Congregazione != null ? programma.Congregazione.Nome : programma.CongregazioneExtra);
                            hashMapPrenotazioni.Add("Giorno." + i, programma.Congregazione?.Giorno);
                            hashMapPrenotazioni.Add("Ora." + i, programma.Congregazione?.Ora);
                        }
                        // Standard and extra rows need a non-null Discorso; a null one throws
                        // here.
                        hashMapPrenotazioni.Add("Numero." + i, programma.Discorso.Numero);
                        hashMapPrenotazioni.Add("Tema." + i, programma.Discorso.Tema);
                    }
                    // Extra rows use the free-text OratoreExtra in internal mode and the linked
                    // Oratore otherwise. Visits use the circuit overseer. Congress and special
                    // rows get no Oratore key unless they are also standard or extra.
                    if (programma.IsExtra)
                        hashMapPrenotazioni.Add("Oratore." + i, interni ? programma.OratoreExtra : programma.Oratore.Nominativo);
                    else if (programma.IsStandard)
                        hashMapPrenotazioni.Add("Oratore." + i, programma.Oratore.Nominativo);
                    else if (programma.IsVisita)
                        hashMapPrenotazioni.Add("Oratore." + i, App.Circoscrizione.Sorvegliante);

                    // The index grows once per row, so the row keys run without gaps from 0.
                    i++;
                }
                // These metadata keys carry no index. "document" names the template, and the same
                // name is passed as the third argument to TalkPdfService.
                hashMapPrenotazioni.Add("document", pdf ? Settings.TALK_PROGRAM_PDF_NAME : (interni ? Settings.TALK_PROG_INTERNI_EXCEL_NAME_INTERNI : Settings.TALK_PROG_INTERNI_EXCEL_NAME_ESTERNI));
                hashMapPrenotazioni.Add("readonly", "n");
                // In a non-internal document filtered by speaker, the heading shows the speaker's
                // name instead of the congregation name.
                hashMapPrenotazioni.Add("Congregazione", !interni && oratoreFiltro != null ? oratoreFiltro.Nominativo : App.Congregazione.Nome);
                hashMapPrenotazioni.Add("lingua", App.Circoscrizione.Lingua);

                // The service setting differs between PDF and Excel, while the dictionary layout
                // stays the same.
                await App.TalkPdfService(hashMapPrenotazioni, pdf ? Settings.TALK_DOCUMENT_PDF_SERVICE : Settings.TALK_DOCUMENT_EXCEL_SERVICE, pdf ? Settings.TALK_PROGRAM_PDF_NAME : (interni ? Settings.TALK_PROG_INTERNI_EXCEL_NAME_INTERNI : Settings.TALK_PROG_INTERNI_EXCEL_NAME_ESTERNI));
            }
        }

        /// <summary>
        /// Builds the chairman's reminder PDF for the chosen programme and, when
        /// ProgrammaSuccessivo returns one, for the following programme too. They use indices 0 and
        /// 1.
        /// </summary>
        async void CreaPromemoria(Programma programma)
        {
            if (App.realmDataStore.IsConnect)
            {
                await PopupNavigation.Instance.PushAsync(new LoadingView(true), true);
                Programma programmaSuccessivo = App.realmDataStore.ProgrammaSuccessivo(programma);
                // 0 means only index 0 is written; 1 means both rows are written.
                int ultimoIndice = programmaSuccessivo == null ? 0 : 1;
                Dictionary<string, string> hashMapPrenotazioni = new Dictionary<string, string>();

                Programma progr = null;
                for (int i = 0; i <= ultimoIndice; i++)
                {
                    if (i == 0)
                        progr = programma;
                    else
                        progr = programmaSuccessivo;

                    // The same two-hour shift as in the schedule is applied before the date is
                    // taken.
                    hashMapPrenotazioni.Add("Data." + i, (progr.Data.DateTime.AddHours(2)).ToShortDateString());
                    hashMapPrenotazioni.Add("Cantico." + i, progr.NumeroCantico);
                    
                    // The three branches that add "CongregazioneEsterna." are mutually exclusive
                    // (neither extra nor visit, visit, extra). Each index therefore receives that
                    // key exactly once.
                    if (!progr.IsExtra && !progr.IsVisita)
                        hashMapPrenotazioni.Add("CongregazioneEsterna." + i, progr.CongregazioneEsterna != null ? progr.CongregazioneEsterna.Nome : progr.Congregazione.Nome);

                    if (progr.IsVisita)
                    {
                        hashMapPrenotazioni.Add("CongregazioneEsterna." + i, App.Circoscrizione.Nome);
                        // A visit without a stored theme gets a fixed default text.
                        hashMapPrenotazioni.Add("Tema." + i, progr.TeamVisita == null ? "Visita del Sorvegliate" : progr.TeamVisita);
                    }
                    else if (progr.IsCongresso)
                    {
                        hashMapPrenotazioni.Add("Tema." + i, "Assemblea/Congresso");
                    }
                    else if (progr.IsSpeciale)
                    {
                        hashMapPrenotazioni.Add("Tema." + i, "Evento Speciale");
                    }
                    else
                    {
                        // Regular talks show the theme followed by TitleDescr in parentheses.
                        hashMapPrenotazioni.Add("Tema." + i, progr.Discorso.Tema + " (" + progr.Discorso.TitleDescr + ")");
                    }
                    // Unlike the schedule, extra rows here always take OratoreExtra, whatever the
                    // mode.
                    if (progr.IsExtra)
                    {
                        hashMapPrenotazioni.Add("CongregazioneEsterna." + i, progr.CongregazioneExtra);
                        hashMapPrenotazioni.Add("Oratore." + i, progr.OratoreExtra);
                    }
                    else if (progr.IsStandard)
                        hashMapPrenotazioni.Add("Oratore." + i, progr.Oratore.Nominativo);
                    else if (progr.IsVisita)
                        hashMapPrenotazioni.Add("Oratore." + i, App.Circoscrizione.Sorvegliante);
                }

                // This document gets no "lingua" key, unlike the schedule.
                hashMapPrenotazioni.Add("document", Settings.TALK_PROMEMORIA_PDF_NAME);
                hashMapPrenotazioni.Add("readonly", "n");
                hashMapPrenotazioni.Add("Congregazione", App.Congregazione.Nome);
                await App.TalkPdfService(hashMapPrenotazioni, Settings.TALK_DOCUMENT_PDF_SERVICE, Settings.TALK_PROMEMORIA_PDF_NAME);
            }
        }

        /// <summary>
        /// Segment meanings as used here: 0 is PDF, 2 is the personal programme, 3 is the
        /// reservations list. Segments 0 and 1 form the non-personal view.
        /// </summary>
        private void Handle_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // IsPrenotazioni and IsNotPersonal raise OnPropertyChanged here; IsPersonal and IsPdf
            // do not.
            IsPersonal = SegControl.SelectedSegment.ToString().Equals("2");
            IsPrenotazioni = SegControl.SelectedSegment.ToString().Equals("3");
            OnPropertyChanged(nameof(IsPrenotazioni));
            IsNotPersonal = !IsPersonal && !IsPrenotazioni;
            OnPropertyChanged(nameof(IsNotPersonal));
            IsPdf = SegControl.SelectedSegment.ToString().Equals("0");
            // In the non-personal segments the list is reloaded and IsSave is not touched.
            if (IsNotPersonal)
            {
                Query();
                return;
            }
            // IsSave needs a coordinator, a selected date and a segment other than 2 or 3.
            this.IsSave = IsCoordinatore && Calendar.SelectedDate != null && Calendar.SelectedDates.Count > 0 && !SegControl.SelectedSegment.ToString().Equals("2") && !SegControl.SelectedSegment.ToString().Equals("3");
        }

        private void QueryPrenotation()
        {
            // Binds the external reservations of the current congregation to the reservations
            // list.
            ListaPrenotazioni.ItemsSource = App.realmDataStore.ListaPrenotazioniEsterne(App.Congregazione);
        }

        /// <summary>
        /// With no speaker selected, the personal list keeps its current contents. The switch state
        /// tells the store whether to return future talks only.
        /// </summary>
        void QueryPersonal()
        {
            if (PickerOratori.SelectedItem != null)
                ListaProgrammaPersonale.ItemsSource = App.realmDataStore.ListaProgrammaOratore(PickerOratori.SelectedItem as Oratore, SwitchPeriodo.IsToggled);
        }

        /// <summary>
        /// Handler for the personal list. The only option offered is adding the talk to a device
        /// calendar.
        /// </summary>
        async void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            Programma programma = (Programma)args.SelectedItem;

            if (args.SelectedItem != null)
            {
                // Clearing the selection raises the event again with a null item, which the outer
                // null check ignores.
                ListaProgrammaPersonale.SelectedItem = null;
                List<Plugin.Calendars.Abstractions.Calendar> listaCalendar = new List<Plugin.Calendars.Abstractions.Calendar>();
                List<string> listaCalendarName = new List<string>();

                List<string> opzioni = new List<string>();

                // The offer applies only to a confirmed standard or extra talk that belongs to the
                // current user (App.OrId), is not yet marked as in the calendar, and lies in the
                // future.
                if ((programma.IsStandard || programma.IsExtra) && !programma.IsProvvisorio && programma.Oratore != null && programma.Oratore.OrId.Equals(App.OrId) && !programma.IsCalendar && programma.Data > DateTime.Now)
                {
                    try
                    {
                        // Only calendars that accept edits are kept. Names are added in the same
                        // order, so an index refers to the same calendar in both lists.
                        foreach (Plugin.Calendars.Abstractions.Calendar calendar in await Plugin.Calendars.CrossCalendars.Current.GetCalendarsAsync())
                        {
                            if (calendar.CanEditEvents)
                            {
                                listaCalendar.Add(calendar);
                                listaCalendarName.Add(CreaNomeCalendario(calendar));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while reading calendars, such as a missing permission,
                        // leaves the list empty, so the option is not offered.
                        listaCalendar = new List<Plugin.Calendars.Abstractions.Calendar>();
                    }

                    if (listaCalendar.Count > 0)
                    {
                        opzioni.Add("Aggiungi Evento al tuo Calendario");
                    }
                }

                string[] buttonArray = opzioni.ToArray();
                // No action sheet is shown when no option applies.
                if (buttonArray.Length != 0)
                {
                    string strResult = await DisplayActionSheet("Scegli opzione", "Annulla", null, buttonArray);
                    switch (strResult)
                    {
                        case "Annulla":
                            break;
                        case "Aggiungi Evento al tuo Calendario":
                            AggiungiEventoCalendario(programma, listaCalendar, listaCalendarName);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// CommandParameter holds the destination passed as daddr. A null or empty value shows an
        /// alert instead.
        /// </summary>
        protected async void MapsClick(Object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                if (button.CommandParameter == null || button.CommandParameter.ToString().Length == 0)
                {
                    await DisplayAlert("Posizione", "Coordinate non impostate per la Congregazione", "Ok");
                    return;
                }

                // On iOS with Google Maps installed the user chooses between the two apps. iOS
                // without it opens Apple Maps directly, and other platforms open the Google Maps
                // URL.
                if (Device.RuntimePlatform == "iOS")
                {
                    if (DependencyService.Get<IMapService>().HasGoogleMapAvailable())
                    {
                        List<string> opzioni = new List<string>();
                        opzioni.Add("Apri con Mappe");
                        opzioni.Add("Apri con Google Maps");

                        string[] buttonArray = opzioni.ToArray();
                        string strResult = await DisplayActionSheet("Scegli opzione", "Annulla", null, buttonArray);
                        switch (strResult)
                        {
                            case "Annulla":
                                // Cancelling, or dismissing the sheet (the default case), opens
                                // nothing.
                                return;
                            case "Apri con Google Maps":
                                Device.OpenUri(new Uri("http://maps.google.com/?daddr=" + button.CommandParameter.ToString()));
                                break;
                            case "Apri con Mappe":
                                Device.OpenUri(new Uri("http://maps.apple.com/?daddr=" + button.CommandParameter.ToString()));
                                break;
                            default:
                                return;
                        }
                    }
                    else
                        Device.OpenUri(new Uri("http://maps.apple.com/?daddr=" + button.CommandParameter.ToString()));
                }
                else
                    Device.OpenUri(new Uri("http://maps.google.com/?daddr=" + button.CommandParameter.ToString()));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null CommandParameter or a dialer failure lands in the catch and shows an alert. That
        /// alert is not awaited.
        /// </summary>
        protected void TelClick(Object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                PhoneDialer.Open(button.CommandParameter.ToString());
            }
            catch (Exception)
            {
                DisplayAlert("Telefono", "Chiamata non disponibile", "OK");
            }
        }

        /// <summary>
        /// Opens a mailto URI built from CommandParameter. Any failure is ignored silently.
        /// </summary>
        protected void MailClick(Object sender, EventArgs e)
        {
            Button button = (Button)sender;
            try
            {
                string mail = button.CommandParameter.ToString();
                Device.OpenUri(new Uri("mailto:" + mail));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When the picker gets focus with items but no selection, the first item is preselected.
        /// In Xamarin.Forms, setting SelectedIndex raises SelectedIndexChanged, which loads that
        /// speaker.
        /// </summary>
        void Handle_Focused(object sender, FocusEventArgs e)
        {
            Picker picker = sender as Picker;

            if (picker.SelectedIndex < 0 && picker.ItemsSource != null && picker.ItemsSource.Count > 0)
            {
                picker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Stores the chosen speaker in the Oratore property, then reloads the personal list for
        /// that speaker.
        /// </summary>
        void Handle_OratSelectedIndexChanged(object sender, System.EventArgs e)
        {
            if ((sender as Picker).SelectedItem != null)
            {
                Oratore = (sender as Picker).SelectedItem as Oratore;
                QueryPersonal();
            }
        }

        /// <summary>
        /// The label shows "Futuri" when only future talks are requested and "Tutti" otherwise. The
        /// list is reloaded with the new setting.
        /// </summary>
        void Handle_Toggled(object sender, ToggledEventArgs e)
        {
            LabelPeriodo.Text = SwitchPeriodo.IsToggled ? "Futuri" : "Tutti";
            QueryPersonal();
        }

        /// <summary>
        /// The mode is worked out again from the segment: 0 is internal and anything else is
        /// external. The button's CommandParameter carries the Programma row.
        /// </summary>
        void Handle_Details(object sender, System.EventArgs args)
        {
            IsInterno = SegControl.SelectedSegment.ToString().Equals("0");
            IsEsterno = !IsInterno;

            Programma programma = (sender as Button).CommandParameter as Programma;
            CallAppuntamento(programma);

            ListaProgramma.SelectedItem = null;
        }

        /// <summary>
        /// Chooses the editor by kind and device. Extra talks get the internal or external extra
        /// view, others get the phone or tablet view. Calendar.SelectedDate must be set, because
        /// casting a null nullable DateTime throws InvalidOperationException.
        /// </summary>
        async void CallAppuntamento(Programma programma)
        {
            if (programma.IsExtra && IsInterno)
                await Navigation.PushAsync(new AppuntamentoExtraView((DateTime)Calendar.SelectedDate, programma));
            else if (programma.IsExtra && IsEsterno)
                await Navigation.PushAsync(new AppuntamentoExtraEsternoView((DateTime)Calendar.SelectedDate, programma));
            else if (Device.Idiom == TargetIdiom.Phone)
                await Navigation.PushAsync(new AppuntamentoView(IsInterno, (DateTime)Calendar.SelectedDate, programma, IsCoordinatore));
            else
                await Navigation.PushAsync(new Tablet.AppuntamentoTabletView(IsInterno, (DateTime)Calendar.SelectedDate, programma, IsCoordinatore));
        }

        /// <summary>
        /// Builds the action sheet for a row of the main list. The options depend on the user's
        /// role, the internal or external mode and the state of the programme.
        /// </summary>
        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            Programma programma = (Programma)args.SelectedItem;

            if (args.SelectedItem != null)
            {
                IsInterno = SegControl.SelectedSegment.ToString().Equals("0");
                IsEsterno = !IsInterno;
                List<Plugin.Calendars.Abstractions.Calendar> listaCalendar = new List<Plugin.Calendars.Abstractions.Calendar>();
                List<string> listaCalendarName = new List<string>();

                List<string> opzioni = new List<string>();
                if (IsCoordinatore)
                    opzioni.Add("Elimina");

                // Congress and special rows skip this block. They can only be deleted by a
                // coordinator, or confirmed when provisional.
                if (programma.IsStandard || programma.IsExtra || programma.IsVisita)
                {
                    if (!programma.IsVisita)
                    {
                        // Editing is open to a coordinator or to the speaker who owns the talk.
                        if (IsCoordinatore || (programma.Oratore != null && programma.Oratore.OrId.Equals(App.OrId)))
                            opzioni.Add("Modifica Discorso");
                    }
                    else if (IsCoordinatore && IsInterno)
                        opzioni.Add("Imposta Tema e Cantico");

                    // The calendar option follows the same rules as in Handle_ItemSelected: the
                    // user's own confirmed talk, in the future and not yet in the calendar.
                    if (!programma.IsVisita && !programma.IsProvvisorio && programma.Oratore != null && programma.Oratore.OrId.Equals(App.OrId))
                    {
                        if (!programma.IsCalendar && programma.Data > DateTime.Now)
                        {
                            try
                            {
                                foreach (Plugin.Calendars.Abstractions.Calendar calendar in await Plugin.Calendars.CrossCalendars.Current.GetCalendarsAsync())
                                {
                                    if (calendar.CanEditEvents)
                                    {
                                        listaCalendar.Add(calendar);
                                        listaCalendarName.Add(CreaNomeCalendario(calendar));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.StackTrace);
                                listaCalendar = new List<Plugin.Calendars.Abstractions.Calendar>();
                            }

                            if (listaCalendar.Count > 0)
                            {
                                opzioni.Add("Aggiungi Evento al tuo Calendario");
                            }
                        }
                    }

                    if (IsInterno)
                        opzioni.Add("Promemoria Presidente");

                    if (IsCoordinatore && !programma.IsVisita)
                    {
                        opzioni.Add("Sposta/Scambia Discorso");
                    }
                }

                // Only a coordinator in external mode can confirm a provisional booking.
                if (programma.IsProvvisorio && IsEsterno && IsCoordinatore)
                    opzioni.Add("Conferma Discorso");

                string[] buttonArray = opzioni.ToArray();
                if (buttonArray.Length != 0)
                {
                    string strResult = await DisplayActionSheet("Scegli opzione", "Annulla", null, buttonArray);
                    // Both lists are cleared after the sheet closes, so the same row can be tapped
                    // again.
                    ListaProgramma.SelectedItem = null;
                    ListaPrenotazioni.SelectedItem = null;
                    switch (strResult)
                    {
                        case "Annulla":
                            break;
                        case "Elimina":
                            EliminaProgramma(programma);
                            break;
                        case "Modifica Discorso":
                            CallAppuntamento(programma);
                            break;
                        case "Promemoria Presidente":
                            CreaPromemoria(programma);
                            break;
                        case "Aggiungi Evento al tuo Calendario":
                            AggiungiEventoCalendario(programma, listaCalendar, listaCalendarName);
                            break;
                        case "Sposta/Scambia Discorso":
                            await PopupNavigation.Instance.PushAsync(new CambioDataView(programma, IsInterno), true);
                            break;
                        case "Conferma Discorso":
                            ConfermaProgramma(programma);
                            break;
                        case "Imposta Tema e Cantico":
                            await PopupNavigation.Instance.PushAsync(new TemaVisitaView(programma), true);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the "Account(Name)" label shown in the sheet. The same text is used to match the
        /// user's choice back to a calendar.
        /// </summary>
        private string CreaNomeCalendario(Plugin.Calendars.Abstractions.Calendar cal)
        {
            return cal.AccountName + "(" + cal.Name + ")";
        }

        /// <summary>
        /// listaCalendar must not be empty, because First throws on an empty list. With a single
        /// calendar no choice is shown.
        /// </summary>
        private async void AggiungiEventoCalendario(Programma programma, List<Plugin.Calendars.Abstractions.Calendar> listaCalendar ,List<string> listaCalendarName)
        {
            Plugin.Calendars.Abstractions.Calendar calendar = listaCalendar.First();

            if (listaCalendar.Count > 1)
            {
                var buttons = listaCalendarName.ToArray();
                string strAction = await DisplayActionSheet("Scegli il calendario", "Annulla", null, buttons);
                if (strAction == null || strAction == "Annulla")
                    return;

                // The choice is matched by label. If two calendars share a label, the last match
                // wins.
                for (int i = 0; i < buttons.Length; i++)
                {
                    if (strAction.Equals(CreaNomeCalendario(listaCalendar.ElementAt(i))))
                    {
                        calendar = listaCalendar.ElementAt(i);
                    }
                }
            }

            // The start time comes from the congregation's Ora text. A null congregation or Ora
            // throws inside the try, which falls back to 9:00.
            Congregazione congreg = programma.Congregazione;
            // The stored value is shifted by two hours before the date is taken, as in the
            // documents, and the time of day is then added to midnight.
            DateTime inizioEvento = programma.Data.AddHours(2).Date;
            int hours = 9;
            int mins = 0;
            try
            {
                // Dots, commas and spaces are all read as separators: "18.30" and "18 30" both
                // give 18:30. When parsing fails, a value not yet read keeps its default (9 hours,
                // 0 minutes).
                string[] partiOra = congreg.Ora.Replace(".", ":").Replace(",", ":").Replace(" ", ":").Split(':');
                hours = int.Parse(partiOra[0]);
                mins = int.Parse(partiOra[1]);
                inizioEvento = inizioEvento.AddHours(hours);
                inizioEvento = inizioEvento.AddMinutes(mins);
            }
            catch (Exception)
            {
                // If only the hour was parsed, it is kept. For example, "18" leaves hours at 18
                // and then fails on the missing minutes, giving 18:00.
                inizioEvento = inizioEvento.AddHours(hours);
                inizioEvento = inizioEvento.AddMinutes(mins);
            }

            // Creates a one-hour event with a single default reminder. The location falls back to
            // CongregazioneExtra when there is no linked congregation.
            CalendarEvent calendarEvent = new CalendarEvent
            {
                Name = "Discorso Schema N." + programma.Discorso.NumeroTrim,
                Location = programma.Congregazione != null ? programma.Congregazione.Nome : programma.CongregazioneExtra,
                Start = inizioEvento,
                End = inizioEvento.AddHours(1),
                Reminders = new List<CalendarEventReminder> { new CalendarEventReminder() }
            };

            await CrossCalendars.Current.AddOrUpdateEventAsync(calendar, calendarEvent);
            // The data store is updated only after the calendar write completes. If
            // AddOrUpdateEventAsync throws, ImpostaCalendario is not called.
            App.realmDataStore.ImpostaCalendario(programma);
        }

        /// <summary>
        /// A missing or empty link shows an alert. Otherwise the user picks between copying the
        /// link and opening it, and any failure shows a second alert.
        /// </summary>
        private async void VideoClick(Object sender, EventArgs e)
        {
            Button button = (Button)sender;
            string link = button.CommandParameter?.ToString();
            if (link == null || link.Length == 0)
            {
                await DisplayAlert("Collegamento Video", "Link non impostato", "OK");
                return;
            }

            try
            {
                string action = await DisplayActionSheet("Collegamento Video", "Annulla", null, "Copia il link", "Apri direttamente il link");
                if (action == "Copia il link")
                {
                    await Clipboard.SetTextAsync(link);
                }
                else if (action == "Apri direttamente il link")
                {
                    await Launcher.TryOpenAsync(link);
                }
            }
            catch (Exception)
            {
                await DisplayAlert("Video", "Link video non impostato correttamente", "OK");
            }
        }
    }
}
