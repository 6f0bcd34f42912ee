/*
 * Builds the list cell that shows one speaker item: its name, congregation, talk count, phone,
 * email and role badges, plus phone, mail and detail buttons. The factory lambda runs once for
 * each cell. Each run looks up the shared "converter" resource and builds a new grid whose
 * bindings resolve against the item. The buttons are wired to the page's TelClick, MailClick and
 * DetailClick handlers, and each button passes its bound value through CommandParameter.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    public partial class OratoreView : ContentPage
    {
        /// <summary>
        /// The template is built in code. Each cell is a 5-row by 4-column grid bound to an
        /// Oratore item.
        /// </summary>
        private DataTemplate CreateOratoreItemTemplate()
        {
            // The list calls this lambda each time it needs a cell, so each cell gets its own
            // grid, labels, buttons and handler subscriptions. Only the converter object found in
            // resources is shared between cells.
            return new DataTemplate(() =>
            {
                object converterResource;
                // The converter is looked up in page resources first, then in application
                // resources. If neither has it, converterResource stays null and the cast gives a
                // null converter, so the bindings get OrId unconverted.
                if (!Resources.TryGetValue("converter", out converterResource))
                    Application.Current.Resources.TryGetValue("converter", out converterResource);
                // The cast is explicit, so a resource named "converter" that is not an
                // IValueConverter throws InvalidCastException while the cell is being built.
                IValueConverter converter = (IValueConverter)converterResource;

                Grid grid = new Grid { Margin = new Thickness(5, 0, 5, 5) };
                // All five rows are Auto, so each row is as tall as its tallest content, including
                // the buttons that span rows 1 to 3.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The star widths 4, 0.6, 1.1 and 0.3 add up to 6. For example, a 300-unit-wide
                // grid splits into 200, 30, 55 and 15 units, which leaves the wide first column
                // for text and the narrow ones for icons.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) });

                // Nome e cognome
                StackLayout nomeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(nomeLayout, 0);
                Grid.SetColumn(nomeLayout, 0);
                // Spanning columns 0 to 2 keeps the name clear of column 3, which the detail
                // button takes over for all rows.
                Grid.SetColumnSpan(nomeLayout, 3);
                Label nome = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
                nome.SetBinding(Label.TextProperty, "Nome");
                nomeLayout.Children.Add(nome);
                Label cognome = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
                cognome.SetBinding(Label.TextProperty, "Cognome");
                nomeLayout.Children.Add(cognome);
                grid.Children.Add(nomeLayout);

                Label congregazione = new Label { TextColor = Color.Teal, FontSize = 12 };
                Grid.SetRow(congregazione, 1);
                Grid.SetColumn(congregazione, 0);
                congregazione.SetBinding(Label.TextProperty, "Congregazione.Nome");
                grid.Children.Add(congregazione);

                Label discorsi = new Label { TextColor = Color.Maroon, FontSize = 12 };
                // The talk count's visibility comes from OrId through the same converter binding
                // the detail button uses, so the count and the detail button show or hide
                // together.
                discorsi.SetBinding(VisualElement.IsVisibleProperty, new Binding("OrId", converter: converter));
                Grid.SetRow(discorsi, 2);
                Grid.SetColumn(discorsi, 0);
                discorsi.SetBinding(Label.TextProperty, "NumeroDiscorsi");
                grid.Children.Add(discorsi);

                // Telefono
                StackLayout telLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(telLayout, 3);
                Grid.SetColumn(telLayout, 0);
                telLayout.Children.Add(new Label { TextColor = Color.Gray, Text = "Telefono", FontSize = 12 });
                Label telefono = new Label { FontSize = 12 };
                telefono.SetBinding(Label.TextProperty, "Telefono");
                telLayout.Children.Add(telefono);
                grid.Children.Add(telLayout);

                // Email
                StackLayout mailLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(mailLayout, 4);
                Grid.SetColumn(mailLayout, 0);
                // Spanning columns 0 and 1 lets a long address run under the phone button. Column
                // 2 of this row stays free for the role badges.
                Grid.SetColumnSpan(mailLayout, 2);
                mailLayout.Children.Add(new Label { TextColor = Color.Gray, Text = "Email", FontSize = 12 });
                Label mail = new Label { TextColor = Color.Black, FontSize = 12 };
                mail.SetBinding(Label.TextProperty, "Mail");
                mailLayout.Children.Add(mail);
                grid.Children.Add(mailLayout);

                Button telButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HorizontalOptions = LayoutOptions.Start,
                    Image = "icon_telefono"
                };
                Grid.SetRow(telButton, 1);
                Grid.SetColumn(telButton, 1);
                // The phone button sits in column 1 across rows 1 to 3, beside the congregation,
                // talk-count and phone lines.
                Grid.SetRowSpan(telButton, 3);
                // CommandParameter carries the phone number that TelClick dials.
                telButton.SetBinding(Button.CommandParameterProperty, "Telefono");
                // The subscription is made on the button created in this run of the lambda, so
                // each cell's button raises TelClick for its own item.
                telButton.Clicked += TelClick;
                grid.Children.Add(telButton);

                Button mailButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 30,
                    HorizontalOptions = LayoutOptions.End,
                    Image = "icon_mail"
                };
                Grid.SetRow(mailButton, 1);
                Grid.SetColumn(mailButton, 2);
                Grid.SetRowSpan(mailButton, 3);
                // The bound address becomes the parameter MailClick receives from this button.
                mailButton.SetBinding(Button.CommandParameterProperty, "Mail");
                mailButton.Clicked += MailClick;
                grid.Children.Add(mailButton);

                // Ruoli
                StackLayout ruoliLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.EndAndExpand
                };
                Grid.SetRow(ruoliLayout, 4);
                Grid.SetColumn(ruoliLayout, 2);
                // Each badge is shown only while its bool flag on the item is true. Several badges
                // can show at once, always in the order A, SM, ADM, ASS.
                Label anziano = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Teal, TextColor = Color.White, Text = " A ", FontSize = 12 };
                anziano.SetBinding(VisualElement.IsVisibleProperty, "IsAnziano");
                ruoliLayout.Children.Add(anziano);
                Label sm = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Navy, TextColor = Color.White, Text = " SM ", FontSize = 12 };
                sm.SetBinding(VisualElement.IsVisibleProperty, "IsSM");
                ruoliLayout.Children.Add(sm);
                Label coordinatore = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Maroon, TextColor = Color.White, Text = "ADM", FontSize = 12 };
                coordinatore.SetBinding(VisualElement.IsVisibleProperty, "IsCoordinatore");
                ruoliLayout.Children.Add(coordinatore);
                Label assistente = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Gray, TextColor = Color.White, Text = "ASS", FontSize = 12 };
                assistente.SetBinding(VisualElement.IsVisibleProperty, "IsAssistente");
                ruoliLayout.Children.Add(assistente);
                grid.Children.Add(ruoliLayout);

                Button detailButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    Image = "icon_detail"
                };
                // Column 3 across all five rows makes the detail button a tall strip on the right
                // edge of the cell.
                detailButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("OrId", converter: converter));
                Grid.SetRow(detailButton, 0);
                Grid.SetColumn(detailButton, 3);
                Grid.SetRowSpan(detailButton, 5);
                // The path "." binds the whole item, so DetailClick receives the speaker object
                // itself rather than one of its properties.
                detailButton.SetBinding(Button.CommandParameterProperty, ".");
                detailButton.Clicked += DetailClick;
                grid.Children.Add(detailButton);

                // The grid becomes the cell's view. The item the list assigns to the cell as
                // BindingContext flows down to the grid and its children, which is what every
                // relative path above binds against.
                ViewCell cell = new ViewCell { StyleId = "none" };
                cell.View = grid;
                return cell;
            });
        }
    }
}
