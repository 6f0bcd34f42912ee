/*
 * Lets the user add talks to a speaker, either by picking one from the talks the speaker lacks or
 * by typing talk numbers separated by spaces. The picker and the text entry exclude each other:
 * typing clears the picker selection, and picking clears the text. IsSave records whether a save
 * is possible, and each handler then adds or removes the MenuSalva toolbar item to match it.
 * Saving either adds the picked talk or resolves every typed number first, and adds talks only if
 * all numbers are valid; then the page is popped.
 */
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System;
using System.Collections.Generic;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NuovoDiscorsoView : ContentPage
    {
        /// <summary>
        /// The constructor fills this with the talks the speaker does not have yet; the page is its
        /// own binding context, so the XAML can bind to this list.
        /// </summary>
        public IList<Discorso> ListaDiscorsi { get; set; }

        public Talk.Models.Oratore Oratore { get; set; }

        public Discorso Discorso { get; set; }

        public DateTime Data { get; set; }

        private bool _isSave;

        /// <summary>
        /// The setter raises a change notification for bindings; the save toolbar item is not
        /// driven by it and is synced by hand in each handler.
        /// </summary>
        public bool IsSave
        {
            get
            {
                return _isSave;
            }

            set
            {
                _isSave = value;
                OnPropertyChanged("IsSave");
            }
        }

        public NuovoDiscorsoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nothing is selected at start, so IsSave is false and the save item is removed if the
        /// XAML declared it.
        /// </summary>
        public NuovoDiscorsoView(Oratore oratore)
        {
            InitializeComponent();

            LabelTitolo.Text = " ";

            Oratore = oratore;

            IsSave = false;

            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            // se è vero e il pulsante salva non è presente, allora aggiungilo
            if (IsSave && !(ToolbarItems.Contains(MenuSalva)))
            {
                ToolbarItems.Add(MenuSalva);
            }

            ListaDiscorsi = App.realmDataStore.ListaDiscorsiMancanti(oratore);

            BindingContext = this;

            // Discorso has not been set yet here, so the label's binding context starts as null.
            LabelTitolo.BindingContext = Discorso;
        }

        private void Handle_DiscSelectedIndexChanged(object sender, EventArgs e)
        {
            var currentPicker = sender as Picker;
            // Clearing the picker, as Handle_TextChanged does, fires this handler again; returning
            // here keeps it from wiping the text being typed.
            if (PickerDiscorsi.SelectedItem == null) return;

            IsSave = PickerDiscorsi.SelectedItem != null;

            // Clearing the entry fires Handle_TextChanged with empty text; a picker item is
            // selected, so IsSave stays true.
            EntryDiscorsi.Text = "";

            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            // se è vero e il pulsante salva non è presente, allora aggiungilo
            if (IsSave && !(ToolbarItems.Contains(MenuSalva)))
            {
                ToolbarItems.Add(MenuSalva);
            }


            Discorso = currentPicker.SelectedItem as Discorso;

            LabelTitolo.Text = Discorso.Tema;
        }

        async void Handle_SalvaClicked(object sender, EventArgs e)
        {
            // Picker path: Discorso holds the item stored by Handle_DiscSelectedIndexChanged.
            if (PickerDiscorsi.SelectedItem != null)
            {
                App.realmDataStore.AggiungiDiscorsoOratore(Oratore, Discorso);
                await Navigation.PopAsync();
            }
            else
            {

                /// controllo formattazione stringa, poiché in questo caso sono stati inseriti i numeri a mano
                /// -  bisogna controllare che siano stati inseriti numeri validi e separati da spazi
                /// -  che siano numeri disponibili nel database
                /// -  se il controllo dei numeri è corretto, aggiungi i discorsi nella lista di discorsi dell'oratore

                string[] elementi = EntryDiscorsi.Text.Trim().Split(' ');
                // One slot per token, e.g. "12 40" gives two; two spaces in a row give an empty
                // token, which fails parsing and counts as an error.
                Discorso[] discorsi = new Discorso[elementi.Length];
                bool errore = false;

                // controllo che i numeri inseriti  siano corretti
                for (int i = 0; i < elementi.Length && !errore; i++)
                {
                    try
                    {
                        // A token that is not an integer throws and is caught below as an error.
                        int numero = int.Parse(elementi[i]);
                        Discorso discorso = App.realmDataStore.CercaDiscorso(numero);

                        // A number with no matching talk also sets the error, which ends the loop
                        // at once.
                        errore = discorso == null;
                        discorsi[i] = discorso;

                    }
                    catch (Exception)
                    {
                        errore = true;
                    }
                }

                if (errore)
                {
                    // No talk is added when any token fails, so the speaker's list changes all or
                    // nothing.
                    await DisplayAlert("Attenzione", "Numeri non validi", "Ok");
                }
                else
                {
                    // aggiungi i discorsi inseriti manualmente
                    for (int i = 0; i < elementi.Length && !errore; i++)
                    {
                        // Hidden talks and talks the speaker already has are skipped without any
                        // message.
                        if(!discorsi[i].IsOscurato && !App.realmDataStore.OratoreHaDiscorso(Oratore, discorsi[i]))
                        {
                            App.realmDataStore.AggiungiDiscorsoOratore(Oratore, discorsi[i]);
                        }
                        
                    }

                    await Navigation.PopAsync();

                }
            }
        }

        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any text switches to manual entry: the picker selection and the title are cleared
            // and saving is enabled.
            if(EntryDiscorsi.Text.Length > 0)
            {
                // deseleziona l'eventuale picker
                PickerDiscorsi.SelectedItem = null;

                LabelTitolo.Text = " ";

                IsSave = true;
            } else
            {
                // With empty text, saving stays possible only while a picker item is still
                // selected.
                if(PickerDiscorsi.SelectedItem == null)
                {
                    IsSave = false;
                }
            }

            // MenuSalva stays in the toolbar exactly when IsSave is true.
            if (!IsSave && ToolbarItems.Contains(MenuSalva))
            {
                ToolbarItems.Remove(MenuSalva);
            }

            // se è vero e il pulsante salva non è presente, allora aggiungilo
            if (IsSave && !(ToolbarItems.Contains(MenuSalva)))
            {
                ToolbarItems.Add(MenuSalva);
            }
        }
    }
}
