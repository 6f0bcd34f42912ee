/*
 * Builds the row template for a list of speakers: a five-row, two-column grid whose labels,
 * buttons and role badges all bind to paths under Oratore on the cell's binding context. Column 0
 * stacks name, congregation, talk count, phone and email text, while column 1 holds a phone
 * button, a mail button and a strip of role badges. CreateBadge makes each badge so that only its
 * visibility follows a flag on the speaker. Button taps go to the page's TelClick and MailClick
 * handlers.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace Talk.Views
{
    public partial class OratoreView : ContentPage
    {
        /// <summary>
        /// Each call returns a fresh, independent cell, so it can be called once per row. Nothing
        /// shows data until the cell's BindingContext is set to an object with an Oratore property.
        /// </summary>
        private ViewCell CreateOratoreDiscorsoCell()
        {
            var grid = new Grid
            {
                Margin = new Thickness(5, 0, 5, 5)
            };
            // The five auto-height rows hold name, congregation, talk count, phone and email.
            // Column 1 reuses rows 1–3 for the buttons and row 4 for the badges.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Star widths split the available width 4 to 1.5. For example, with 330 units
            // available, 330 / 5.5 = 60, so column 0 gets 240 and column 1 gets 90.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });

            var nameStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(nameStack, 0);
            Grid.SetColumn(nameStack, 0);
            // Spanning both columns lets a long name run over the button column, because nothing
            // else is placed in row 0 of column 1.
            Grid.SetColumnSpan(nameStack, 2);
            var firstNameLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
            firstNameLabel.SetBinding(Label.TextProperty, "Oratore.Nome");
            nameStack.Children.Add(firstNameLabel);
            var lastNameLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
            lastNameLabel.SetBinding(Label.TextProperty, "Oratore.Cognome");
            nameStack.Children.Add(lastNameLabel);
            grid.Children.Add(nameStack);

            var congregationLabel = new Label { TextColor = Color.Teal, FontSize = 12 };
            Grid.SetRow(congregationLabel, 1);
            Grid.SetColumn(congregationLabel, 0);
            congregationLabel.SetBinding(Label.TextProperty, "Oratore.Congregazione.Nome");
            grid.Children.Add(congregationLabel);

            var talksLabel = new Label { TextColor = Color.Maroon, FontSize = 12 };
            Grid.SetRow(talksLabel, 2);
            Grid.SetColumn(talksLabel, 0);
            talksLabel.SetBinding(Label.TextProperty, "Oratore.NumeroDiscorsi");
            grid.Children.Add(talksLabel);

            var phoneStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(phoneStack, 3);
            Grid.SetColumn(phoneStack, 0);
            phoneStack.Children.Add(new Label { TextColor = Color.Gray, Text = "Telefono", FontSize = 12 });
            var phoneLabel = new Label { FontSize = 12 };
            phoneLabel.SetBinding(Label.TextProperty, "Oratore.Telefono");
            phoneStack.Children.Add(phoneLabel);
            grid.Children.Add(phoneStack);

            var mailStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(mailStack, 4);
            Grid.SetColumn(mailStack, 0);
            mailStack.Children.Add(new Label { TextColor = Color.Gray, Text = "Email", FontSize = 12 });
            var mailLabel = new Label { TextColor = Color.Black, FontSize = 12 };
            mailLabel.SetBinding(Label.TextProperty, "Oratore.Mail");
            mailStack.Children.Add(mailLabel);
            grid.Children.Add(mailStack);

            var phoneButton = new Button
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.Start,
                Image = "icon_telefono"
            };
            // Both buttons sit in the same cell, column 1 across rows 1–3. Start and End alignment
            // keep them apart, with the phone icon at the left edge and the mail icon at the
            // right.
            Grid.SetRow(phoneButton, 1);
            Grid.SetColumn(phoneButton, 1);
            Grid.SetRowSpan(phoneButton, 3);
            // No Command is set, so this bound phone value reaches an action only if TelClick
            // reads CommandParameter from the sending button.
            phoneButton.SetBinding(Button.CommandParameterProperty, "Oratore.Telefono");
            phoneButton.Clicked += TelClick;
            grid.Children.Add(phoneButton);

            var mailButton = new Button
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.End,
                Image = "icon_mail"
            };
            Grid.SetRow(mailButton, 1);
            Grid.SetColumn(mailButton, 1);
            Grid.SetRowSpan(mailButton, 3);
            // As with the phone button, the address is only available through CommandParameter on
            // the sender passed to MailClick.
            mailButton.SetBinding(Button.CommandParameterProperty, "Oratore.Mail");
            mailButton.Clicked += MailClick;
            grid.Children.Add(mailButton);

            // EndAndExpand pushes the badges to the bottom of row 4, and End keeps them against
            // the right edge beside the email line.
            var badgeStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            Grid.SetRow(badgeStack, 4);
            Grid.SetColumn(badgeStack, 1);
            // Badges appear left to right in the order they are added. A hidden badge takes no
            // space in the stack, so the visible ones close up toward the right.
            badgeStack.Children.Add(CreateBadge("Oratore.IsAnziano", Color.Teal, " A "));
            badgeStack.Children.Add(CreateBadge("Oratore.IsSM", Color.Navy, " SM "));
            badgeStack.Children.Add(CreateBadge("Oratore.IsCoordinatore", Color.Maroon, "ADM"));
            badgeStack.Children.Add(CreateBadge("Oratore.IsAssistente", Color.Gray, "ASS"));
            grid.Children.Add(badgeStack);

            return new ViewCell
            {
                StyleId = "none",
                View = grid
            };
        }

        /// <summary>
        /// Colour and text are fixed per call and only IsVisible is bound, so one helper serves all
        /// four roles. The path resolves against the cell's binding context and should yield a
        /// boolean.
        /// </summary>
        private static Label CreateBadge(string visibilityPath, Color background, string text)
        {
            var badge = new Label
            {
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = background,
                TextColor = Color.White,
                Text = text,
                FontSize = 12
            };
            badge.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
            return badge;
        }
    }
}
