/*
 * Builds, in code, the list cell for one talk entry held by another congregation, and raises a
 * shared flag while the page is on screen. CreaCellaProgrammaEsterno stacks three optional event
 * headers, a guest-speaker block and a standard-talk grid. The visibility of each of these parts
 * is bound to a boolean on the cell's binding context, so one template serves several kinds of
 * entry. The static helpers make bound labels, the talk row and transparent icon buttons whose
 * CommandParameter carries the bound phone, mail or video value to the shared click handlers.
 */
using System;

using Talk.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Talk.Views
{
    public partial class ProgrammaView : ContentPage
    {
        /// <summary>
        /// Sets the shared flag while this page is shown, and OnDisappearing clears it, so the flag
        /// is true only between these two callbacks.
        /// </summary>
        protected override void OnAppearing()
        {
            Settings.ProgrammaAttivo = true;
        }


        protected override void OnDisappearing()
        {
            Settings.ProgrammaAttivo = false;
        }

        /// <summary>
        /// Returns a new ViewCell with no data of its own. Every label, visibility switch and
        /// button parameter is a binding path, resolved against the BindingContext that the list
        /// gives the cell.
        /// </summary>
        private ViewCell CreaCellaProgrammaEsterno()
        {
            var contenuto = new StackLayout();

            // Each header has its own flag, so a context that sets more than one of IsVisita,
            // IsCongresso and IsSpeciale to true shows all of them.
            contenuto.Children.Add(CreaIntestazioneEvento("IsVisita", "Visita del Sorvegliante"));
            contenuto.Children.Add(CreaIntestazioneEvento("IsCongresso", "Assemblea/Congresso"));
            contenuto.Children.Add(CreaIntestazioneEvento("IsSpeciale", "Evento Speciale"));

            // Discorso di un oratore esterno
            var extra = new StackLayout { Margin = new Thickness(5) };
            // The guest block and the standard grid below use separate flags, IsExtra and
            // IsStandard. Both, or neither, appear if the context sets them that way.
            extra.SetBinding(VisualElement.IsVisibleProperty, "IsExtra");

            var rigaOratoreExtra = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            var datiOratoreExtra = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical
            };

            var nomeExtra = new StackLayout { Orientation = StackOrientation.Horizontal };
            nomeExtra.Children.Add(CreaEtichettaLegata("Oratore.Nome", 18, true));
            nomeExtra.Children.Add(CreaEtichettaLegata("Oratore.Cognome", 18, true));
            datiOratoreExtra.Children.Add(nomeExtra);

            var congregazioneExtra = new StackLayout { Orientation = StackOrientation.Horizontal };
            congregazioneExtra.Children.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                Text = "ESTERNO",
                FontSize = 12
            });
            // The guest block reads its congregation name from CongregazioneExtra, while the
            // standard grid reads Congregazione.Nome.
            var nomeCongregazioneExtra = CreaEtichettaLegata("CongregazioneExtra", 12, false);
            nomeCongregazioneExtra.TextColor = Color.Teal;
            congregazioneExtra.Children.Add(nomeCongregazioneExtra);
            datiOratoreExtra.Children.Add(congregazioneExtra);

            rigaOratoreExtra.Children.Add(datiOratoreExtra);

            var contenitoreContatti = new StackLayout { HorizontalOptions = LayoutOptions.EndAndExpand };
            var contatti = new StackLayout
            {
                Spacing = 20,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // Both buttons bind CommandParameter to a speaker contact field, so the handler gets
            // that row's number or address rather than a fixed value.
            contatti.Children.Add(CreaPulsante("icon_telefono", "Oratore.Telefono", 40, LayoutOptions.Fill, TelClick));
            contatti.Children.Add(CreaPulsante("icon_mail", "Oratore.Mail", 40, LayoutOptions.Fill, MailClick));
            contenitoreContatti.Children.Add(contatti);
            rigaOratoreExtra.Children.Add(contenitoreContatti);

            extra.Children.Add(rigaOratoreExtra);
            extra.Children.Add(CreaRigaDiscorso());
            contenuto.Children.Add(extra);

            // Discorso standard
            var griglia = new Grid { Margin = new Thickness(5, 0, 5, 5) };
            // Three auto-height rows hold the name, the congregation and the talk. The star
            // columns split the width 4 to 1.8, so a 290-unit cell gives 200 units to the text and
            // 90 to the buttons.
            griglia.SetBinding(VisualElement.IsVisibleProperty, "IsStandard");
            griglia.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            griglia.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            griglia.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            griglia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            griglia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.8, GridUnitType.Star) });

            var nomeOratore = new StackLayout { Orientation = StackOrientation.Horizontal };
            nomeOratore.Children.Add(CreaEtichettaLegata("Oratore.Nome", 18, true));
            nomeOratore.Children.Add(CreaEtichettaLegata("Oratore.Cognome", 18, true));
            // The label's text is blank spaces, so it shows only as a small block of colour beside
            // the name.
            var provvisorio = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Text = "    ",
                Font = Font.SystemFontOfSize(10)
            };
            // The marker appears only for entries flagged IsProvvisorio.
            provvisorio.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorio");
            // The binding's Source is a fixed Settings value, not the binding context, so every
            // provisional marker gets the same colour.
            provvisorio.SetBinding(VisualElement.BackgroundColorProperty, new Binding { Source = Settings.COLORE_DA_CONFERMARE });
            nomeOratore.Children.Add(provvisorio);
            Grid.SetRow(nomeOratore, 0);
            Grid.SetColumn(nomeOratore, 0);
            griglia.Children.Add(nomeOratore);

            var congregazione = new StackLayout { Orientation = StackOrientation.Horizontal };
            congregazione.Children.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                Text = "ESTERNO",
                FontSize = 12
            });
            var nomeCongregazione = CreaEtichettaLegata("Congregazione.Nome", 12, false);
            nomeCongregazione.TextColor = Color.Teal;
            congregazione.Children.Add(nomeCongregazione);
            Grid.SetRow(congregazione, 1);
            Grid.SetColumn(congregazione, 0);
            griglia.Children.Add(congregazione);

            var video = CreaPulsante("icon_video", "Congregazione.Video", 30, LayoutOptions.Start, VideoClick);
            // The video button is still bound and wired to VideoClick but starts hidden. Setting
            // IsVisible is the only step needed to show it.
            video.IsVisible = false;
            AggiungiPulsanteGriglia(griglia, video);
            AggiungiPulsanteGriglia(griglia, CreaPulsante("icon_telefono", "Oratore.Telefono", 40, LayoutOptions.Start, TelClick));
            // The video, phone and mail buttons all sit in row 0, column 1, spanning two rows, so
            // they overlap in one cell. Only their alignment (Start for video and phone, End for
            // mail) and their widths keep them apart; the video button is hidden.
            AggiungiPulsanteGriglia(griglia, CreaPulsante("icon_mail", "Oratore.Mail", 30, LayoutOptions.End, MailClick));

            var discorso = CreaRigaDiscorso();
            Grid.SetRow(discorso, 2);
            Grid.SetColumn(discorso, 0);
            // The talk row fills row 2 across both columns, below the buttons that span rows 0 and
            // 1.
            Grid.SetColumnSpan(discorso, 2);
            griglia.Children.Add(discorso);

            contenuto.Children.Add(griglia);

            var cella = new ViewCell { View = contenuto };
            cella.StyleId = "none";
            return cella;
        }

        /// <summary>
        /// Returns a padded, bold maroon heading, shown only while the given boolean path is true
        /// on the binding context.
        /// </summary>
        private static StackLayout CreaIntestazioneEvento(string visibilita, string testo)
        {
            var contenitore = new StackLayout { Margin = new Thickness(10) };
            contenitore.SetBinding(VisualElement.IsVisibleProperty, visibilita);
            contenitore.Children.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Maroon,
                Text = testo,
                FontSize = 18
            });
            return contenitore;
        }

        /// <summary>
        /// Binds the text to a path relative to the inherited binding context, such as
        /// "Oratore.Nome". The grassetto argument only adds bold.
        /// </summary>
        private static Label CreaEtichettaLegata(string percorso, double dimensione, bool grassetto)
        {
            var etichetta = new Label { FontSize = dimensione };
            if (grassetto)
            {
                etichetta.FontAttributes = FontAttributes.Bold;
            }
            etichetta.SetBinding(Label.TextProperty, percorso);
            return etichetta;
        }

        /// <summary>
        /// The talk number sits on a maroon background with white text, followed by the title from
        /// Discorso.Tema.
        /// </summary>
        private static StackLayout CreaRigaDiscorso()
        {
            var riga = new StackLayout { Orientation = StackOrientation.Horizontal };
            var numero = CreaEtichettaLegata("Discorso.Numero", 12, true);
            numero.TextColor = Color.White;
            numero.BackgroundColor = Color.Maroon;
            riga.Children.Add(numero);
            riga.Children.Add(CreaEtichettaLegata("Discorso.Tema", 12, false));
            return riga;
        }

        /// <summary>
        /// The handler is attached through Clicked and no Command is set, so CommandParameter only
        /// carries data. The handler has to read it from the sender button.
        /// </summary>
        private static Button CreaPulsante(string icona, string parametro, double larghezza, LayoutOptions allineamento, EventHandler click)
        {
            var pulsante = new Button
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                WidthRequest = larghezza,
                HorizontalOptions = allineamento,
                Image = icona
            };
            pulsante.SetBinding(Button.CommandParameterProperty, parametro);
            pulsante.Clicked += click;
            return pulsante;
        }

        /// <summary>
        /// Every button added here takes row 0, column 1 and spans two rows. Calls made in turn
        /// stack the buttons in the same cell.
        /// </summary>
        private static void AggiungiPulsanteGriglia(Grid griglia, Button pulsante)
        {
            Grid.SetRow(pulsante, 0);
            Grid.SetColumn(pulsante, 1);
            Grid.SetRowSpan(pulsante, 2);
            griglia.Children.Add(pulsante);
        }
    }
}
