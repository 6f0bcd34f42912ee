/*
 * Lists talks for the user to pick from. Without a speaker it shows every talk; with a speaker it
 * shows that speaker's talks plus App.DiscorsoDaStabilire at the top. The constructor with
 * arguments sets the speaker and IsInterno, then builds the list, and toggling SwitchOld rebuilds
 * it. A selection is sent back through MessagingCenter, as the talk and a song string, before the
 * page pops itself.
 */
using System;
using System.Collections.Generic;
using Talk.Models;
using Talk.Models.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelezionaDiscorso : ContentPage
    {
        public bool IsInterno { get; set; }

        public Oratore Oratore { get; set; }

        private bool _isDevelop;

        public bool IsDevelop
        {
            set
            {
                _isDevelop = value;
                OnPropertyChanged("IsDevelop");
            }
            get { return _isDevelop; }
        }

        public SelezionaDiscorso()
        {
            InitializeComponent();

            // Bindings in the XAML resolve against the page's own properties, such as IsDevelop.
            this.BindingContext = this;

            IsDevelop = false;
        }

        public SelezionaDiscorso(bool isInterno, Oratore oratore)
        {
            this.Oratore = oratore;
            IsInterno = isInterno;

            InitializeComponent();

            this.BindingContext = this;

            IsDevelop = false;

            if(this.Oratore!=null)
            {
                Title = this.Oratore.Nominativo;
            }
            else
            {
                Title = "Schemi";
            }

            // The parameterless constructor does not fill the list, so there it stays empty until
            // the switch is toggled.
            PopolaDiscorsi();
        }

        void PopolaDiscorsi()
        {
            var listaDiscorsiColori = new List<DiscorsoColore>();

            if (this.Oratore==null)
            {
                var listaDisc = App.realmDataStore.ListaDiscorsi(false);                

                foreach (var discorso in listaDisc)
                {
                    // Last-use data is looked up for App.Congregazione only when IsInterno is
                    // true; otherwise programma stays null and the date and speaker fields stay
                    // null.
                    var programma=IsInterno?App.realmDataStore.DataUltimoDiscorsoNumero(discorso,App.Congregazione):null;

                    var discorsoColore = new DiscorsoColore
                    {
                        Discorso = discorso,
                        UltimaData = programma?.Data.DateTime.AddHours(2).ToShortDateString(),
                        UltimaDataDT = programma?.Data.DateTime.AddHours(2),
                        UltimoOratore = programma==null? null : programma.Oratore != null? "(" + programma.Oratore.Nominativo + ")" : "(" + programma.OratoreExtra + ")",
                    };

                    listaDiscorsiColori.Add(discorsoColore);
                }
            }
            else
            {
                var listaDisc = App.realmDataStore.ListaDiscorsiPerOratore(Oratore);

                foreach(var discorso in listaDisc)
                {
                    var programma = IsInterno ? App.realmDataStore.DataUltimoDiscorsoNumero(discorso, App.Congregazione) : null;

                    // Supplies this speaker's song, colour and rating for the talk, which only the
                    // speaker branch fills in.
                    var oratoreDiscorso = App.realmDataStore.TrovaOratoreDiscorso(Oratore, discorso);

                    var discorsoColore = new DiscorsoColore
                    {
                        Discorso = discorso,
                        UltimaData = programma?.Data.DateTime.AddHours(2).ToShortDateString(),
                        UltimaDataDT = programma?.Data.DateTime.AddHours(2),
                        UltimoOratore = programma==null ? null : programma.Oratore != null? "(" + programma.Oratore.Nominativo + ")" : "(" + programma.OratoreExtra + ")",
                        Cantico = oratoreDiscorso.Cantico,
                        ColoreDiscorso = oratoreDiscorso.Colore,
                        ValutazioneDiscorso = oratoreDiscorso.ValutazioneDiscorso
                    };

                    listaDiscorsiColori.Add(discorsoColore);
                }

                var discorsoColoreDaStabilire = new DiscorsoColore
                {
                    Discorso = App.DiscorsoDaStabilire,
                };

                // Added after the loop, so this entry gets no date, song or colour lookups.
                listaDiscorsiColori.Insert(0, discorsoColoreDaStabilire);
            }

            if (SwitchOld.IsToggled)
            {
                var listaDiscorsiColoriFiltrata = new List<DiscorsoColore>();

                foreach (var discorsoColore in listaDiscorsiColori)
                {
                    // Rows with IsSvolto whose last date falls within the past year are hidden. A
                    // talk given three months ago drops out, one given two years ago stays, and a
                    // null date compares false, so that row is kept.
                    if (discorsoColore.IsSvolto && discorsoColore.UltimaDataDT >= DateTime.Now.AddYears(-1))
                        continue;
                    else
                        listaDiscorsiColoriFiltrata.Add(discorsoColore);
                }

                listaDiscorsiColori = listaDiscorsiColoriFiltrata;
            }

            ListaDiscorsi.ItemsSource = listaDiscorsiColori;
        }

        void Handle_ItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            var discorso = e.SelectedItem as DiscorsoColore;

            MessagingCenter.Send(discorso.Discorso, "Discorso");

            // Zero means no song and becomes an empty string; a song of 5 is sent as "5".
            var cantico=discorso.Cantico != 0 ? discorso.Cantico.ToString()??"" : "";

            MessagingCenter.Send(cantico, "Cantico");

            // Closes the page only after both messages have gone out.
            Navigation.PopAsync();
        }

        void Handle_Toggled(object sender, Xamarin.Forms.ToggledEventArgs e)
        {
            // Rebuilds from the data store rather than filtering the current list, so turning the
            // switch off brings hidden rows back.
            PopolaDiscorsi();
        }
    }
}
