/*
 * Builds the item template for the page's list of talks: every cell is a ViewCell whose controls
 * take their values through binding paths on the row item that the list assigns as its
 * BindingContext. Each row has two columns inside a margin stack. On the left are the date with
 * the provisional swatch and note, the host group's name or the extra host text, the address and
 * the talk number. On the right is the maps button over the day and hour. Bindings are declared as
 * the cell is built and resolve only once the list gives the cell an item.
 */
using Talk.Utils;
using Realms;
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgrammaView : ContentPage
    {
        /// <summary>
        /// Each call returns a fresh DataTemplate, and no cell is built until a list asks the
        /// template for one.
        /// </summary>
        private DataTemplate CreaTemplatePersonale()
        {
            // The factory runs once per created cell, so every row gets its own controls and its
            // own Clicked subscription.
            return new DataTemplate(() =>
            {
                var labelData = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.Teal,
                    FontSize = 14d
                };
                // A binding given as a string path resolves against the cell's BindingContext, the
                // row item. If the item lacks that property, the text stays empty instead of
                // throwing.
                labelData.SetBinding(Label.TextProperty, "DataDiscorso");

                // The four spaces give the label a width, so its background colour shows as a
                // small block. The left margin of 10 keeps that block apart from the date.
                var labelColoreProvvisorio = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(10d, 0d, 0d, 0d),
                    Text = "    ",
                    Font = Font.SystemFontOfSize(10d)
                };
                labelColoreProvvisorio.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorio");
                // The source is the fixed Settings colour, not the row item. Every provisional row
                // therefore shows the same swatch colour, and the swatch only appears when
                // IsProvvisorio is true.
                labelColoreProvvisorio.SetBinding(VisualElement.BackgroundColorProperty, new Binding(".", source: Settings.COLORE_DA_CONFERMARE));

                var labelDaConfermare = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0d, 0d, 0d, 0d),
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.Gray,
                    Font = Font.SystemFontOfSize(12d),
                    Text = "da confermare"
                };
                // This is bound to the same flag as the swatch, so the note and the swatch always
                // show or hide together.
                labelDaConfermare.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorio");

                var stackData = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                stackData.Children.Add(labelData);
                stackData.Children.Add(labelColoreProvvisorio);
                // Children of a horizontal stack are laid out left to right in the order added:
                // date, swatch, then note.
                stackData.Children.Add(labelDaConfermare);

                var labelCongregazione = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18d
                };
                // IsStandard and IsExtra decide which name line is visible: the hosting group's
                // name or the extra host text. The address follows IsStandard, so it is hidden for
                // extra hosts.
                labelCongregazione.SetBinding(VisualElement.IsVisibleProperty, "IsStandard");
                // A nested path such as Congregazione.Nome shows nothing when Congregazione is
                // null, rather than failing.
                labelCongregazione.SetBinding(Label.TextProperty, "Congregazione.Nome");

                var labelCongregazioneExtra = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18d
                };
                labelCongregazioneExtra.SetBinding(VisualElement.IsVisibleProperty, "IsExtra");
                // The two flags are bound separately, so if IsStandard and IsExtra are both true,
                // both name lines show, and if both are false, neither does.
                labelCongregazioneExtra.SetBinding(Label.TextProperty, "CongregazioneExtra");

                var labelIndirizzo = new Label
                {
                    TextColor = Color.Gray,
                    FontSize = 12d
                };
                labelIndirizzo.SetBinding(VisualElement.IsVisibleProperty, "IsStandard");
                labelIndirizzo.SetBinding(Label.TextProperty, "Congregazione.Indirizzo");

                var labelNumero = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    BackgroundColor = Color.Maroon,
                    FontSize = 18d
                };
                // The talk number has no visibility binding, so it shows for standard and extra
                // hosts alike. Its maroon block is only as wide as its text because
                // HorizontalOptions is Start.
                labelNumero.SetBinding(Label.TextProperty, "Discorso.Numero");

                var stackInfo = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Orientation = StackOrientation.Vertical
                };
                stackInfo.Children.Add(stackData);
                stackInfo.Children.Add(labelCongregazione);
                stackInfo.Children.Add(labelCongregazioneExtra);
                stackInfo.Children.Add(labelIndirizzo);
                stackInfo.Children.Add(labelNumero);

                var buttonMappe = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40d,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Image = "icon_maps"
                };
                // MapsClick receives this Button as sender. Every cell adds its own subscription,
                // so one handler serves all rows.
                buttonMappe.Clicked += this.MapsClick;
                // The clicked button carries the row's coordinates as its CommandParameter. This
                // lets the shared MapsClick handler tell rows apart without a command.
                buttonMappe.SetBinding(Button.CommandParameterProperty, "Congregazione.Coordinate");

                var labelGiorno = new Label
                {
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    TextColor = Color.Gray,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 12d
                };
                labelGiorno.SetBinding(Label.TextProperty, "Congregazione.Giorno");

                var labelOra = new Label
                {
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    TextColor = Color.Gray,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 12d
                };
                labelOra.SetBinding(Label.TextProperty, "Congregazione.Ora");

                var stackAzioni = new StackLayout
                {
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Orientation = StackOrientation.Vertical
                };
                // On the right the maps button sits on top, with the day and then the hour below
                // it. EndAndExpand pushes this column towards the right and bottom of the row.
                stackAzioni.Children.Add(buttonMappe);
                stackAzioni.Children.Add(labelGiorno);
                stackAzioni.Children.Add(labelOra);

                var stackRiga = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal
                };
                // With FillAndExpand on the row, the info column keeps its natural width on the
                // left and the actions column takes the remaining space.
                stackRiga.Children.Add(stackInfo);
                stackRiga.Children.Add(stackAzioni);

                var stackContenitore = new StackLayout
                {
                    Margin = new Thickness(5d)
                };
                // This outer stack only adds a 5-unit margin on every side of the row.
                stackContenitore.Children.Add(stackRiga);

                // The ViewCell wraps the row layout because a ListView item template must produce
                // a cell rather than a bare view.
                var cella = new ViewCell
                {
                    StyleId = "none",
                    View = stackContenitore
                };
                return cella;
            });
        }
    }
}
