/*
 * Builds in code the row template for a list of discourses. Each row is a four-row, three-column
 * grid whose labels bind to the row's item, while the detail button and speaker label take their
 * visibility from the page's own IsCoordinatore property. Taps on the two buttons go to the page's
 * DetailClick and ViewPdf handlers, and each button carries the row's item as its
 * CommandParameter.
 */
using Talk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    public partial class DiscorsoView : ContentPage
    {
        /// <summary>
        /// Builds each outline row of the long list in code rather than XAML.
        /// </summary>
        private DataTemplate CreaTemplateDiscorsiLunga()
        {
            // The factory lambda runs each time the list needs a new cell, so every row gets its
            // own controls and its own handler subscriptions to this page's methods.
            return new DataTemplate(() =>
            {
                // Star columns split the width 1:5:0.3, so 315 units of width become 50, 250 and
                // 15; the four Auto rows size to their content.
                Grid grid = new Grid()
                {
                    Margin = new Thickness(5, 5, 5, 2),
                    RowDefinitions =
                    {
                        new RowDefinition {Height = GridLength.Auto},
                        new RowDefinition {Height = GridLength.Auto},
                        new RowDefinition {Height = GridLength.Auto},
                        new RowDefinition {Height = GridLength.Auto}
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                        new ColumnDefinition {Width = new GridLength(5, GridUnitType.Star)},
                        new ColumnDefinition {Width = new GridLength(0.3, GridUnitType.Star)}
                    }
                };

                var numeroLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    TextColor = Color.White,
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    BackgroundColor = Color.Brown
                };
                Grid.SetRow(numeroLabel, 0);
                Grid.SetColumn(numeroLabel, 0);
                // With no source given, the binding resolves against the cell's BindingContext,
                // which is the list item for that row.
                numeroLabel.SetBinding(Label.TextProperty, new Binding("Numero"));
                grid.Children.Add(numeroLabel);

                var temaLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 16
                };
                Grid.SetRow(temaLabel, 1);
                Grid.SetColumn(temaLabel, 0);
                // Spanning columns 0 and 1 lets a long title wrap under both the number and the
                // PDF button.
                Grid.SetColumnSpan(temaLabel, 2);
                temaLabel.SetBinding(Label.TextProperty, new Binding("Tema"));
                grid.Children.Add(temaLabel);

                var detailButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    Image = "icon_detail"
                };
                Grid.SetRow(detailButton, 0);
                Grid.SetColumn(detailButton, 2);
                // Spanning rows 0 to 2 centres the button beside the number, title and speaker
                // lines, but not beside the notice in row 3.
                Grid.SetRowSpan(detailButton, 3);
                // source: this binds to the page rather than the item, so the button is shown or
                // hidden for every row at once.
                detailButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCoordinatore", source: this));
                detailButton.Clicked += DetailClick;
                // The "." path passes the whole item, and no Command is set, so a handler can only
                // reach it through the sending button's CommandParameter.
                detailButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                grid.Children.Add(detailButton);

                var pdfButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HorizontalOptions = LayoutOptions.Start,
                    Image = "icon_pdf"
                };
                Grid.SetRow(pdfButton, 0);
                // No visibility binding is set here, so the PDF button appears on every row.
                Grid.SetColumn(pdfButton, 1);
                pdfButton.Clicked += ViewPdf;
                pdfButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                grid.Children.Add(pdfButton);

                var oratoriLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Teal,
                    FontSize = 12
                };
                Grid.SetRow(oratoriLabel, 2);
                Grid.SetColumn(oratoriLabel, 0);
                Grid.SetColumnSpan(oratoriLabel, 2);
                // This label follows the same page-level flag as the detail button.
                oratoriLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCoordinatore", source: this));
                oratoriLabel.SetBinding(Label.TextProperty, new Binding("NumeroOratori"));
                grid.Children.Add(oratoriLabel);

                var oscuratoLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Red,
                    Text = "Schema non più disponibile",
                    FontSize = 12
                };
                Grid.SetRow(oscuratoLabel, 3);
                Grid.SetColumn(oscuratoLabel, 0);
                Grid.SetColumnSpan(oscuratoLabel, 2);
                // The fixed notice shows only for items whose IsOscurato is true.
                oscuratoLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOscurato"));
                grid.Children.Add(oscuratoLabel);

                // A ViewCell wraps the grid because the list template has to return a cell, not a
                // bare view.
                return new ViewCell
                {
                    StyleId = "none",
                    View = grid
                };
            });
        }
    }
}
