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
        public CambioDataView()
        {
            InitializeComponent();
        }
        public CambioDataView(Programma p, bool isInterno)
        {
            Programma = p;
            IsInterno = isInterno;
            Data = Programma.Data.DateTime.AddHours(2);
            DataInit = Data;
            DataInit = new DateTime(Data.Year, Data.Month, Data.Day);
            DataMinima = p.Data.DateTime.AddMonths(-6);
            DataMassima = p.Data.DateTime.AddMonths(6);
            InitializeComponent();

            BindingContext = this;
        }

        async void OnSave(object sender, EventArgs e)
        {
            if (PickerData.Date.CompareTo(DataInit) == 0)
            {
                await DisplayAlert("Attenzione", "La data non è stata modificata.", "Ok");
                return;
            }
            if (IsInterno)
            {
                Programma p = App.realmDataStore.CercaProgramma(App.Congregazione, IsInterno, PickerData.Date);
                bool provvisorio = false;
                if (p != null)
                {
                    if (App.Circoscrizione.Prenotazione)
                    {
                        await DisplayAlert("Attenzione", "Nella data indicata è già presente un altro discorso. Non è possibile effettuare lo spostamento", "Ok");
                        return;
                    }
                    else
                    {
                        string opzione = await DisplayActionSheet("Scambiare il discorso con " + (p.Oratore != null ? p.Oratore.Nominativo : p.OratoreExtra) + "?", "Annulla", null, "Scambia Date");
                        if (opzione != "Scambia Date")
                            return;
                    }
                }
                else if (PickerData.Date > DateTime.Now && App.Circoscrizione.Prenotazione && App.realmDataStore.HaPrenotazione(Programma.CongregazioneEsterna) && Programma.CongregazioneEsterna != null && Programma.Oratore != null)
                {
                    string opzPrenotazione = "Invia Richiesta all'Admin " + Programma.CongregazioneEsterna.Coordinatore.Nominativo;
                    string op = await DisplayActionSheet("Scegli opzione", "Annulla", null, opzPrenotazione, "Conferma Discorso");
                    if (op == null || op == "Annulla")
                        return;
                    else if (op == opzPrenotazione)
                    {
                        provvisorio = true;
                    }
                    else if (op == "Conferma Discorso")
                    {
                        provvisorio = false;
                    }
                }
                App.realmDataStore.ScambiaProgramma(Programma, PickerData.Date, p, provvisorio);
                if (App.Circoscrizione.Prenotazione && App.realmDataStore.HaPrenotazione(Programma.CongregazioneEsterna) && Programma.CongregazioneEsterna != null)
                {
                    Dictionary<string, string> dati = new Dictionary<string, string>();
                    Programma usc;
                    usc = p = Programma;
                    if (usc.CongregazioneEsterna != null && p.Data > DateTime.Now)
                    {
                        dati.Add("tag", usc.CongregazioneEsterna.Coordinatore.Codice + "-" + App.CodCircoscrizione);
                        dati.Add("titolo", (provvisorio ? "Prenotazione Oratore " : "Cambio Data ") + (p.Oratore != null ? p.Oratore.Nominativo : p.OratoreExtra));
                        dati.Add("messaggio", p.Congregazione.Nome + "\n" + p.DataDiscorso + " N." + p.Discorso.Numero);
                        dati.Add("tab", "1");
                        dati.Add("data", p.DataDiscorsoSQL);
                        if (!string.IsNullOrEmpty(p.CongregazioneEsterna.Coordinatore.Mail))
                        {
                            dati.Add("mail", p.CongregazioneEsterna.Coordinatore.Mail);
                            dati.Add("codice", p.CongregazioneEsterna.Coordinatore.UserName);
                            dati.Add("password", p.CongregazioneEsterna.Coordinatore.StrongPassword);
                        }
                        await App.TalkNotificationService(dati, Utils.Settings.TALK_NOTIFICATION_SERVICE);
                    }
                    if (provvisorio == false && p.Oratore != null && p.Oratore.OrId != p.CongregazioneEsterna.Coordinatore.OrId && p.Data > DateTime.Now)
                    {
                        Dictionary<string, string> datiOr = new Dictionary<string, string>
                        {
                            { "tag", p.Oratore.Codice + "-" + App.CodCircoscrizione },
                            { "titolo", "Cambio Data " + p.Oratore.Nominativo },
                            { "messaggio", p.Congregazione.Nome + "\n" + p.DataDiscorso + " N." + p.Discorso.Numero },
                            { "tab", "1" },
                            { "data", p.DataDiscorsoSQL }
                        };
                        dati = datiOr;
                        if (!string.IsNullOrEmpty(p.Oratore.Mail))
                        {
                            dati.Add("mail", p.Oratore.Mail);
                            dati.Add("codice", p.Oratore.UserName);
                            dati.Add("password", p.Oratore.StrongPassword);
                        }
                        await App.TalkNotificationService(dati, Utils.Settings.TALK_NOTIFICATION_SERVICE);
                    }
                }
                MessagingCenter.Send<string, DateTime>("SelectDate", "SelectDate", PickerData.Date);
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            }
            else
            {
                List<Programma> lista = App.realmDataStore.CercaProgrammiEsterni(App.Congregazione, PickerData.Date);
                List<string> arrayList = new List<string>();
                foreach (Programma x in lista)
                {
                    arrayList.Add("Scambiare con " + (x.Oratore != null ? x.Oratore.Nominativo : x.OratoreExtra));
                }
                if (lista.Count() > 0)
                    arrayList.Add("Sposta Discorso");
                string[] proposte = arrayList.ToArray();
                if (proposte.Length == 0)
                {
                    App.realmDataStore.ScambiaProgramma(Programma, PickerData.Date, null, false);
                    MessagingCenter.Send<string, DateTime>("SelectDate", "SelectDate", PickerData.Date);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                }
                else
                {
                    string opzioni = await DisplayActionSheet("Scambio discorso", "Annulla", null, proposte);
                    if (opzioni == null || opzioni == "Annulla")
                        return;
                    Programma p = null;
                    if (opzioni.Equals("Sposta Discorso"))
                    {
                        p = null;
                    }
                    else
                    {
                        int index = arrayList.IndexOf(opzioni);
                        p = lista.ElementAt(index);
                    }
                    App.realmDataStore.ScambiaProgramma(Programma, PickerData.Date, p, false);
                    MessagingCenter.Send<string, DateTime>("SelectDate", "SelectDate", PickerData.Date);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                }
            }
        }

        async void OnClose(object sender, EventArgs e)
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
        }
    }
}
