/*
 * Builds in code the list cell that shows one entry of the internal programme, as one vertical
 * stack with five sections: overseer visit, assembly, special event, standard talk and extra talk.
 * Each section's IsVisible is bound to its own boolean on the cell's binding context (IsVisita,
 * IsCongresso, IsSpeciale, IsStandard, IsExtra), so the item's flags decide which sections appear.
 * No code here makes the flags exclusive, so several sections can show at once. The standard talk
 * is a two-column grid with the speaker's details, contact buttons wired to the page's TelClick
 * and MailClick handlers, role badges and the talk number and theme.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    public partial class ProgrammaView : ContentPage
    {
        private ViewCell CreaCellaProgrammaInterno()
        {
            // Sections are added in display order, and hidden ones take no space in a StackLayout,
            // so the visible section sits at the top of the cell.
            StackLayout rootLayout = new StackLayout();

            // Overseer visit
            StackLayout visitaLayout = new StackLayout { Margin = new Thickness(10) };
            visitaLayout.SetBinding(VisualElement.IsVisibleProperty, "IsVisita");
            visitaLayout.Children.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Maroon,
                Text = "Visita del Sorvegliante",
                FontSize = 18
            });
            Label sorveglianteLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
            // The source here is the page itself, not the row item, so every visit row shows the
            // same page-level Sorvegliante value. Only the theme below comes from the item.
            sorveglianteLabel.SetBinding(Label.TextProperty, new Binding("Sorvegliante", source: this));
            visitaLayout.Children.Add(sorveglianteLabel);
            Label temaVisitaLabel = new Label { FontSize = 12 };
            // A plain string path binds against the cell's BindingContext, i.e. the entry this
            // cell is showing.
            temaVisitaLabel.SetBinding(Label.TextProperty, "TemaVisitaOut");
            visitaLayout.Children.Add(temaVisitaLabel);
            rootLayout.Children.Add(visitaLayout);

            // Assembly
            StackLayout congressoLayout = new StackLayout { Margin = new Thickness(10) };
            // The assembly and special event sections hold only a fixed heading, so their flag
            // alone decides what the row shows.
            congressoLayout.SetBinding(VisualElement.IsVisibleProperty, "IsCongresso");
            congressoLayout.Children.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Maroon,
                Text = "Assemblea/Congresso",
                FontSize = 18
            });
            rootLayout.Children.Add(congressoLayout);

            // Special event
            StackLayout specialeLayout = new StackLayout { Margin = new Thickness(10) };
            specialeLayout.SetBinding(VisualElement.IsVisibleProperty, "IsSpeciale");
            specialeLayout.Children.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Maroon,
                Text = "Evento Speciale",
                FontSize = 18
            });
            rootLayout.Children.Add(specialeLayout);

            // Standard talk
            Grid standardGrid = new Grid { Margin = new Thickness(5, 0, 5, 5) };
            standardGrid.SetBinding(VisualElement.IsVisibleProperty, "IsStandard");
            // Five Auto rows: name, congregation, phone, email, then the talk line. Each row is as
            // tall as its content.
            standardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            standardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            standardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            standardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            standardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Star widths split the space 4 to 1.5. For example, 330 units of width give about 240
            // to the details column and 90 to the buttons and badges column, before column
            // spacing.
            standardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            standardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });

            // First and last name sit side by side in one horizontal stack, so they fill a single
            // grid cell.
            StackLayout nomeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            Label nomeLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
            nomeLabel.SetBinding(Label.TextProperty, "Oratore.Nome");
            nomeLayout.Children.Add(nomeLabel);
            Label cognomeLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
            cognomeLabel.SetBinding(Label.TextProperty, "Oratore.Cognome");
            nomeLayout.Children.Add(cognomeLabel);
            Grid.SetRow(nomeLayout, 0);
            Grid.SetColumn(nomeLayout, 0);
            standardGrid.Children.Add(nomeLayout);

            StackLayout congregazioneLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            // The "INTERNO" tag is fixed text, so this cell always marks the speaker as internal,
            // whatever the congregation name bound next to it.
            congregazioneLayout.Children.Add(new Label { FontAttributes = FontAttributes.Bold, Text = "INTERNO", FontSize = 12 });
            Label congregazioneLabel = new Label { TextColor = Color.Teal, FontSize = 12 };
            congregazioneLabel.SetBinding(Label.TextProperty, "Oratore.Congregazione.Nome");
            congregazioneLayout.Children.Add(congregazioneLabel);
            Grid.SetRow(congregazioneLayout, 1);
            Grid.SetColumn(congregazioneLayout, 0);
            standardGrid.Children.Add(congregazioneLayout);

            StackLayout telefonoLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            telefonoLayout.Children.Add(new Label { TextColor = Color.Gray, Text = "Telefono", FontSize = 12 });
            Label telefonoLabel = new Label { FontSize = 12 };
            telefonoLabel.SetBinding(Label.TextProperty, "Oratore.Telefono");
            telefonoLayout.Children.Add(telefonoLabel);
            Grid.SetRow(telefonoLayout, 2);
            Grid.SetColumn(telefonoLayout, 0);
            standardGrid.Children.Add(telefonoLayout);

            StackLayout mailLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            mailLayout.Children.Add(new Label { TextColor = Color.Gray, Text = "Email", FontSize = 12 });
            Label mailLabel = new Label { TextColor = Color.Black, FontSize = 12 };
            mailLabel.SetBinding(Label.TextProperty, "Oratore.Mail");
            mailLayout.Children.Add(mailLabel);
            Grid.SetRow(mailLayout, 3);
            Grid.SetColumn(mailLayout, 0);
            standardGrid.Children.Add(mailLayout);

            // Fixed widths and transparent colours leave only the icon visible. Width 40 plus the
            // mail button's 30 has to fit in the narrow second column.
            Button telButton = new Button
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.Start,
                Image = "icon_telefono"
            };
            // Binding CommandParameter attaches this row's phone value to its own button. The same
            // TelClick handler is attached in every cell built here.
            telButton.SetBinding(Button.CommandParameterProperty, "Oratore.Telefono");
            telButton.Clicked += TelClick;
            Grid.SetRow(telButton, 0);
            Grid.SetColumn(telButton, 1);
            // Both buttons take the same cell, row 0, column 1, spanning rows 0 and 1.
            // HorizontalOptions Start on this one and End on the mail button place them at
            // opposite sides of that cell instead of on top of each other.
            Grid.SetRowSpan(telButton, 2);
            standardGrid.Children.Add(telButton);

            Button mailButton = new Button
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.End,
                Image = "icon_mail"
            };
            // The mail value is attached per row in the same way as the phone value, for the
            // shared MailClick handler.
            mailButton.SetBinding(Button.CommandParameterProperty, "Oratore.Mail");
            mailButton.Clicked += MailClick;
            Grid.SetRow(mailButton, 0);
            Grid.SetColumn(mailButton, 1);
            Grid.SetRowSpan(mailButton, 2);
            standardGrid.Children.Add(mailButton);

            // EndAndExpand pushes the badges to the bottom of row 3, and End aligns them to the
            // right of column 1.
            StackLayout ruoliLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            // Each badge is shown only when its boolean on Oratore is true. With all four true,
            // the badges appear in the order A, SM, ADM, ASS. The spaces inside " A " and " SM "
            // pad the shorter texts inside their coloured background.
            Label anzianoLabel = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Teal, TextColor = Color.White, Text = " A ", FontSize = 12 };
            anzianoLabel.SetBinding(VisualElement.IsVisibleProperty, "Oratore.IsAnziano");
            ruoliLayout.Children.Add(anzianoLabel);
            Label smLabel = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Navy, TextColor = Color.White, Text = " SM ", FontSize = 12 };
            smLabel.SetBinding(VisualElement.IsVisibleProperty, "Oratore.IsSM");
            ruoliLayout.Children.Add(smLabel);
            Label coordinatoreLabel = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Maroon, TextColor = Color.White, Text = "ADM", FontSize = 12 };
            coordinatoreLabel.SetBinding(VisualElement.IsVisibleProperty, "Oratore.IsCoordinatore");
            ruoliLayout.Children.Add(coordinatoreLabel);
            Label assistenteLabel = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Gray, TextColor = Color.White, Text = "ASS", FontSize = 12 };
            assistenteLabel.SetBinding(VisualElement.IsVisibleProperty, "Oratore.IsAssistente");
            ruoliLayout.Children.Add(assistenteLabel);
            Grid.SetRow(ruoliLayout, 3);
            Grid.SetColumn(ruoliLayout, 1);
            standardGrid.Children.Add(ruoliLayout);

            StackLayout discorsoLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Maroon background with white text shows the talk number as a badge in front of the
            // theme.
            Label numeroLabel = new Label { FontAttributes = FontAttributes.Bold, TextColor = Color.White, BackgroundColor = Color.Maroon, FontSize = 12 };
            numeroLabel.SetBinding(Label.TextProperty, "Discorso.Numero");
            discorsoLayout.Children.Add(numeroLabel);
            Label temaLabel = new Label { FontSize = 12 };
            temaLabel.SetBinding(Label.TextProperty, "Discorso.Tema");
            discorsoLayout.Children.Add(temaLabel);
            Grid.SetRow(discorsoLayout, 4);
            Grid.SetColumn(discorsoLayout, 0);
            // Spanning both columns lets a long theme use the full cell width instead of only the
            // 4-star column.
            Grid.SetColumnSpan(discorsoLayout, 2);
            standardGrid.Children.Add(discorsoLayout);

            rootLayout.Children.Add(standardGrid);

            // Extra talk
            StackLayout extraLayout = new StackLayout { Margin = new Thickness(5) };
            // The extra section reads the speaker and congregation from the flat strings
            // OratoreExtra and CongregazioneExtra, not from an Oratore object. It has no phone,
            // email, buttons or role badges.
            extraLayout.SetBinding(VisualElement.IsVisibleProperty, "IsExtra");

            // FillAndExpand makes the outer row take the full width, while the inner vertical
            // stack stays at Start, holding the speaker line above the congregation line.
            StackLayout extraRowLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            StackLayout extraInfoLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical
            };

            StackLayout oratoreExtraLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            Label oratoreExtraLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
            oratoreExtraLabel.SetBinding(Label.TextProperty, "OratoreExtra");
            oratoreExtraLayout.Children.Add(oratoreExtraLabel);
            extraInfoLayout.Children.Add(oratoreExtraLayout);

            StackLayout congregazioneExtraLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            congregazioneExtraLayout.Children.Add(new Label { FontAttributes = FontAttributes.Bold, Text = "INTERNO", FontSize = 12 });
            Label congregazioneExtraLabel = new Label { TextColor = Color.Teal, FontSize = 12 };
            congregazioneExtraLabel.SetBinding(Label.TextProperty, "CongregazioneExtra");
            congregazioneExtraLayout.Children.Add(congregazioneExtraLabel);
            extraInfoLayout.Children.Add(congregazioneExtraLayout);

            extraRowLayout.Children.Add(extraInfoLayout);
            extraLayout.Children.Add(extraRowLayout);

            StackLayout discorsoExtraLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            Label numeroExtraLabel = new Label { FontAttributes = FontAttributes.Bold, TextColor = Color.White, BackgroundColor = Color.Maroon, FontSize = 12 };
            // Number and theme use the same Discorso paths as the standard grid, so both sections
            // show the same talk whenever both flags are set.
            numeroExtraLabel.SetBinding(Label.TextProperty, "Discorso.Numero");
            discorsoExtraLayout.Children.Add(numeroExtraLabel);
            Label temaExtraLabel = new Label { FontSize = 12 };
            temaExtraLabel.SetBinding(Label.TextProperty, "Discorso.Tema");
            discorsoExtraLayout.Children.Add(temaExtraLabel);
            extraLayout.Children.Add(discorsoExtraLayout);

            rootLayout.Children.Add(extraLayout);

            // The view is assigned to a new ViewCell on every call, so each call returns its own
            // independent set of controls with its own bindings and Clicked subscriptions.
            ViewCell cell = new ViewCell { StyleId = "none" };
            cell.View = rootLayout;
            return cell;
        }
    }
}
