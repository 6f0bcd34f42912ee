/*
 * Lets the user move one talk program to another date picked in PickerData, either within the
 * user's own congregation (IsInterno) or as an external program. The argument constructor copies
 * the program and sets the bound date values and picker range, then makes the view its own
 * BindingContext. OnSave checks that the day really changed and, where the target date is taken,
 * asks the user to swap or to move. It writes the change through
 * App.realmDataStore.ScambiaProgramma and may push notification payloads through
 * App.TalkNotificationService. It then broadcasts the chosen date over MessagingCenter and closes
 * the popup.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CambioDataView
    {
        public Programma Programma { get; set; }
        public DateTime Data { get; set; }
        public DateTime DataInit { get; set; }
        public DateTime DataMinima { get; set; }
        public DateTime DataMassima { get; set; }
        public bool IsInterno { get; set; }
        /// <summary>
        /// Leaves every property at its default and sets no BindingContext.
        /// </summary>
        public CambioDataView()
        {
            InitializeComponent();
        }
        public CambioDataView(Programma programma, bool isInterno)
        {
            Programma = programma;
            IsInterno = isInterno;
            // Shifts the DateTime part of Programma.Data by two hours: a stored 23:00 becomes
            // 01:00, so the picker starts on the following day.
            Data = Programma.Data.DateTime.AddHours(2);
            DataInit = Data;
            // Keeps only the calendar day of Data, at midnight, so OnSave can compare it for
            // equality with PickerData.Date, which also has no time part.
            DataInit = new DateTime(Data.Year, Data.Month, Data.Day);
            // The allowed range spans six months on each side of the stored date, not the shifted
            // one. A stored 15 March gives 15 September of the year before through 15 September.
            DataMinima = programma.Data.DateTime.AddMonths(-6);
            DataMassima = programma.Data.DateTime.AddMonths(6);
            InitializeComponent();

            // Set after InitializeComponent and after the properties are assigned, so the XAML
            // bindings read values that are already final.
            BindingContext = this;
        }

        async void OnSave(object sender, EventArgs e)
        {
            // Compares whole DateTime values, so both sides must be midnight. An unchanged day
            // stops here.
            if (PickerData.Date.CompareTo(DataInit) == 0)
            {
                await DisplayAlert("Attenzione", "La data non è stata modificata.", "Ok");
                return;
            }
            if (IsInterno)
            {
                // A non-null result means the chosen date already holds another program of the
                // user's own congregation.
                Programma altroProgramma = App.realmDataStore.CercaProgramma(App.Congregazione, IsInterno, PickerData.Date);
                bool provvisorio = false;
                if (altroProgramma != null)
                {
                    // With Prenotazione on, an occupied date blocks the move. Otherwise the user
                    // may confirm a swap.
                    if (App.Circoscrizione.Prenotazione)
                    {
                        await DisplayAlert("Attenzione", "Nella data indicata è già presente un altro discorso. Non è possibile effettuare lo spostamento", "Ok");
                        return;
                    }
                    else
                    {
                        string opzione = await DisplayActionSheet("Scambiare il discorso con " + (altroProgramma.Oratore != null ? altroProgramma.Oratore.Nominativo : altroProgramma.OratoreExtra) + "?", "Annulla", null, "Scambia Date");
                        // Any other answer, including Annulla or a dismissed sheet (null),
                        // cancels.
                        if (opzione != "Scambia Date")
                            return;
                    }
                }
                else if (PickerData.Date > DateTime.Now && App.Circoscrizione.Prenotazione && App.realmDataStore.HaPrenotazione(Programma.CongregazioneEsterna) && Programma.CongregazioneEsterna != null && Programma.Oratore != null)
                {
                    // Reached only when the date is free and in the future, booking is on, the
                    // external congregation takes bookings and a speaker is set. Choosing the
                    // request makes the move provisional, while Conferma Discorso keeps it final.
                    string opzPrenotazione = "Invia Richiesta all'Admin " + Programma.CongregazioneEsterna.Coordinatore.Nominativo;
                    string scelta = await DisplayActionSheet("Scegli opzione", "Annulla", null, opzPrenotazione, "Conferma Discorso");
                    if (scelta == null || scelta == "Annulla")
                        return;
                    else if (scelta == opzPrenotazione)
                    {
                        provvisorio = true;
                    }
                    else if (scelta == "Conferma Discorso")
                    {
                        provvisorio = false;
                    }
                }
                // One call covers both cases: a plain move when altroProgramma is null, or a swap
                // otherwise.
                App.realmDataStore.ScambiaProgramma(Programma, PickerData.Date, altroProgramma, provvisorio);
                if (App.Circoscrizione.Prenotazione && App.realmDataStore.HaPrenotazione(Programma.CongregazioneEsterna) && Programma.CongregazioneEsterna != null)
                {
                    Dictionary<string, string> dati = new Dictionary<string, string>();
                    Programma spostato = Programma;
                    if (spostato.CongregazioneEsterna != null && spostato.Data > DateTime.Now)
                    {
                        // The tag joins the coordinator's Codice and App.CodCircoscrizione, so
                        // Codice 12 and circoscrizione 3 give "12-3".
                        dati.Add("tag", spostato.CongregazioneEsterna.Coordinatore.Codice + "-" + App.CodCircoscrizione);
                        // The title prefix depends on provvisorio: a booking request or a date
                        // change.
                        dati.Add("titolo", (provvisorio ? "Prenotazione Oratore " : "Cambio Data ") + (spostato.Oratore != null ? spostato.Oratore.Nominativo : spostato.OratoreExtra));
                        dati.Add("messaggio", spostato.Congregazione.Nome + "\n" + spostato.DataDiscorso + " N." + spostato.Discorso.Numero);
                        dati.Add("tab", "1");
                        dati.Add("data", spostato.DataDiscorsoSQL);
                        // Mail, UserName and StrongPassword are added only when the coordinator
                        // has a mail address.
                        if (!string.IsNullOrEmpty(spostato.CongregazioneEsterna.Coordinatore.Mail))
                        {
                            dati.Add("mail", spostato.CongregazioneEsterna.Coordinatore.Mail);
                            dati.Add("codice", spostato.CongregazioneEsterna.Coordinatore.UserName);
                            dati.Add("password", spostato.CongregazioneEsterna.Coordinatore.StrongPassword);
                        }
                        await App.TalkNotificationService(dati, Utils.Settings.TALK_NOTIFICATION_SERVICE);
                    }
                    // A second message goes to the speaker only for a final move in the future,
                    // and only when the speaker is not the coordinator already notified above.
                    if (provvisorio == false && spostato.Oratore != null && spostato.Oratore.OrId != spostato.CongregazioneEsterna.Coordinatore.OrId && spostato.Data > DateTime.Now)
                    {
                        dati = new Dictionary<string, string>
                        {
                            { "tag", spostato.Oratore.Codice + "-" + App.CodCircoscrizione },
                            { "titolo", "Cambio Data " + spostato.Oratore.Nominativo },
                            { "messaggio", spostato.Congregazione.Nome + "\n" + spostato.DataDiscorso + " N." + spostato.Discorso.Numero },
                            { "tab", "1" },
                            { "data", spostato.DataDiscorsoSQL }
                        };
                        if (!string.IsNullOrEmpty(spostato.Oratore.Mail))
                        {
                            dati.Add("mail", spostato.Oratore.Mail);
                            dati.Add("codice", spostato.Oratore.UserName);
                            dati.Add("password", spostato.Oratore.StrongPassword);
                        }
                        await App.TalkNotificationService(dati, Utils.Settings.TALK_NOTIFICATION_SERVICE);
                    }
                }
                // Subscribers to "SelectDate" receive the new day, and only then is the popup
                // closed.
                MessagingCenter.Send<string, DateTime>("SelectDate", "SelectDate", PickerData.Date);
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            }
            else
            {
                List<Programma> lista = App.realmDataStore.CercaProgrammiEsterni(App.Congregazione, PickerData.Date);
                List<string> voci = new List<string>();
                foreach (Programma programmaEsterno in lista)
                {
                    // Labels are added in the same order as lista, so a label's index in voci is
                    // its program's index in lista.
                    voci.Add("Scambiare con " + (programmaEsterno.Oratore != null ? programmaEsterno.Oratore.Nominativo : programmaEsterno.OratoreExtra));
                }
                // "Sposta Discorso" is offered only alongside swap candidates. With none, proposte
                // stays empty and the move happens without asking.
                if (lista.Count() > 0)
                    voci.Add("Sposta Discorso");
                string[] proposte = voci.ToArray();
                if (proposte.Length == 0)
                {
                    App.realmDataStore.ScambiaProgramma(Programma, PickerData.Date, null, false);
                    MessagingCenter.Send<string, DateTime>("SelectDate", "SelectDate", PickerData.Date);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                }
                else
                {
                    string scelta = await DisplayActionSheet("Scambio discorso", "Annulla", null, proposte);
                    if (scelta == null || scelta == "Annulla")
                        return;
                    Programma daScambiare = null;
                    if (scelta.Equals("Sposta Discorso"))
                    {
                        daScambiare = null;
                    }
                    else
                    {
                        // IndexOf returns the first matching label. For lista [A, B], picking
                        // "Scambiare con B" gives index 1 and program B, while two speakers with
                        // the same name both map to the first.
                        int index = voci.IndexOf(scelta);
                        daScambiare = lista.ElementAt(index);
                    }
                    // A null daScambiare makes this a plain move with no swap.
                    App.realmDataStore.ScambiaProgramma(Programma, PickerData.Date, daScambiare, false);
                    MessagingCenter.Send<string, DateTime>("SelectDate", "SelectDate", PickerData.Date);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                }
            }
        }

        /// <summary>
        /// Closes the popup without saving anything.
        /// </summary>
        async void OnClose(object sender, EventArgs e)
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
        }
    }
}
