/*
 * Builds the talk page entirely in code: a Save toolbar item, a search bar, a grey details panel
 * for the current speaker with contact fields, code, role switches, action links and a frequency
 * legend, and two talk lists. What is shown is driven by bindings to the binding context, where
 * IsShortList shows the details panel and short list and IsLongList shows the search bar and the
 * refreshable long list. Flags such as IsOratore and IsCoordinatore decide which fields can be
 * edited and which actions appear. Small factory methods give each repeated kind of control the
 * same styling and event wiring.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Talk.Views;
using Plugin.Calendars.Abstractions;
using Plugin.Calendars;
using Xamarin.Essentials;

namespace Talk.Views
{
    public partial class DiscorsoView : ContentPage
    {
        /// <summary>
        /// Shared by every link-styled button built by CreateLinkButton, so changing it recolours
        /// all of them at once.
        /// </summary>
        private static readonly Color LinkColor = Color.FromHex("#3C76B8");

        /// <summary>
        /// Set to the page itself so a lookup by the name xDiscorsoView resolves to this page.
        /// </summary>
        DiscorsoView xDiscorsoView;
        ToolbarItem MenuSalva;
        SearchBar SearchBar;
        /// <summary>
        /// Each entry is enabled only while IsOratore is true and shows its Oratore field through a
        /// one-way binding.
        /// </summary>
        Entry EntryNome, EntryCognome, EntryTelefono, EntryMail, EntryCode;
        /// <summary>
        /// Editable only while IsCoordinatore is true; each switch has its own Toggled handler.
        /// </summary>
        Switch SwitchII, SwitchSM, SwitchAnziano, SwitchAssistente, SwitchCoord;
        /// <summary>
        /// Both lists share OnItemSelected, but only the long one has pull-to-refresh bound to
        /// RefreshCommand and IsRefreshing.
        /// </summary>
        ListView ListaDiscorsiShort, ListaDiscorsiLong;

        /// <summary>
        /// Builds the page in code; element names are registered at the end so lookups by name find
        /// these instances.
        /// </summary>
        private void InitializeComponent()
        {
            xDiscorsoView = this;
            BackgroundColor = Color.White;

            MenuSalva = new ToolbarItem
            {
                Order = ToolbarItemOrder.Primary,
                Text = "Salva",
                Priority = 0
            };
            MenuSalva.Clicked += Handle_SalvaClicked;
            MenuSalva.SetBinding(MenuItem.IsEnabledProperty, "IsSave");
            ToolbarItems.Add(MenuSalva);

            var root = new StackLayout();
            var header = new StackLayout();

            SearchBar = new SearchBar
            {
                Placeholder = "cerca per numero o parole del tema..."
            };
            SearchBar.SetBinding(VisualElement.IsVisibleProperty, "IsLongList");
            SearchBar.SetBinding(SearchBar.SearchCommandProperty, "SearchCommand");
            SearchBar.SetBinding(SearchBar.SearchCommandParameterProperty, new Binding("Text", source: SearchBar));
            SearchBar.TextChanged += Handle_TextChanged;
            header.Children.Add(SearchBar);

            var details = new StackLayout
            {
                BackgroundColor = Color.FromHex("#E8E8E8")
            };
            details.SetBinding(VisualElement.IsVisibleProperty, "IsShortList");

            // Speaker details
            var speakerGrid = new Grid
            {
                Margin = new Thickness(5, 0, 5, 5)
            };
            for (int i = 0; i < 4; i++)
                speakerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            speakerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            speakerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var speakerNotice = new Label
            {
                FontSize = 14,
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                Text = "Dati modificabili dal solo Admin o dall'Oratore",
                TextColor = Color.Gray
            };
            speakerNotice.SetBinding(VisualElement.IsVisibleProperty, "IsNotOratore");
            speakerGrid.Children.Add(speakerNotice, 0, 0);
            Grid.SetColumnSpan(speakerNotice, 2);

            EntryNome = CreateSpeakerEntry("Nome", "Oratore.Nome", null);
            speakerGrid.Children.Add(EntryNome, 0, 1);
            EntryCognome = CreateSpeakerEntry("Cognome", "Oratore.Cognome", null);
            speakerGrid.Children.Add(EntryCognome, 1, 1);
            EntryTelefono = CreateSpeakerEntry("Telefono", "Oratore.Telefono", Keyboard.Telephone);
            speakerGrid.Children.Add(EntryTelefono, 0, 2);
            EntryMail = CreateSpeakerEntry("Mail", "Oratore.Mail", Keyboard.Email);
            speakerGrid.Children.Add(EntryMail, 1, 2);

            var codeLayout = new StackLayout();
            var codeTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            codeTap.Tapped += Handle_Tapped;
            codeLayout.GestureRecognizers.Add(codeTap);
            EntryCode = new Entry
            {
                IsEnabled = false,
                FontSize = 14,
                Placeholder = "Codice"
            };
            EntryCode.SetBinding(VisualElement.IsVisibleProperty, "IsOratore");
            EntryCode.SetBinding(Entry.TextProperty, "Oratore.UserName", BindingMode.OneWay);
            codeLayout.Children.Add(EntryCode);
            speakerGrid.Children.Add(codeLayout, 0, 3);

            var preferencesButton = CreateLinkButton("Preferenze Oratore >", 14, "IsOratore", Handle_Preferenze);
            speakerGrid.Children.Add(preferencesButton, 1, 3);

            details.Children.Add(speakerGrid);

            var adminNotice = new Label
            {
                FontSize = 14,
                Margin = new Thickness(5, 5, 10, 0),
                HorizontalOptions = LayoutOptions.Center,
                Text = "Dati modificabili dal solo Admin",
                TextColor = Color.Gray
            };
            adminNotice.SetBinding(VisualElement.IsVisibleProperty, "IsNotCoordinatore");
            details.Children.Add(adminNotice);

            // Roles
            var rolesFrame = new Frame
            {
                Padding = new Thickness(0),
                Margin = new Thickness(7, 0, 10, 0),
                HasShadow = false
            };
            var rolesGrid = new Grid
            {
                Margin = new Thickness(0, 0, 5, 5),
                HorizontalOptions = LayoutOptions.Center
            };
            rolesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rolesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < 5; i++)
                rolesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            rolesGrid.Children.Add(CreateRoleLabel("Solo interno", 8, new Thickness(2, 5, 0, 0)), 0, 0);
            SwitchII = CreateRoleSwitch("Oratore.IsInterno", Handle_ToggledII);
            rolesGrid.Children.Add(SwitchII, 0, 1);
            rolesGrid.Children.Add(CreateRoleLabel("SM", 10, new Thickness(0, 5, 0, 0)), 1, 0);
            SwitchSM = CreateRoleSwitch("Oratore.IsSM", Handle_ToggledSM);
            rolesGrid.Children.Add(SwitchSM, 1, 1);
            rolesGrid.Children.Add(CreateRoleLabel("Anziano", 10, new Thickness(0, 5, 0, 0)), 2, 0);
            SwitchAnziano = CreateRoleSwitch("Oratore.IsAnziano", Handle_ToggledAnziano);
            rolesGrid.Children.Add(SwitchAnziano, 2, 1);
            rolesGrid.Children.Add(CreateRoleLabel("Assistente", 10, new Thickness(0, 5, 0, 0)), 3, 0);
            SwitchAssistente = CreateRoleSwitch("Oratore.IsAssistente", Handle_ToggledAssistente);
            rolesGrid.Children.Add(SwitchAssistente, 3, 1);
            rolesGrid.Children.Add(CreateRoleLabel("Admin", 10, new Thickness(0, 5, 0, 0)), 4, 0);
            SwitchCoord = CreateRoleSwitch("Oratore.IsCoordinatore", Handle_ToggledCoord);
            rolesGrid.Children.Add(SwitchCoord, 4, 1);

            rolesFrame.Content = rolesGrid;
            details.Children.Add(rolesFrame);

            // Actions
            var actionsGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            actionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            actionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < 3; i++)
                actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            actionsGrid.Children.Add(CreateLinkButton("Aggiungi Schema", 12, "IsOratore", Handle_Clicked), 0, 0);
            actionsGrid.Children.Add(CreateLinkButton("Cambia Cong.", 12, "IsCoordinatore", Handle_ClickedCambiaCongregazione), 1, 0);
            var deletedButton = CreateLinkButton(null, 12, "IsCoordinatore", Handle_ClickedEliminato);
            deletedButton.SetBinding(Button.TextProperty, "TestoEliminato");
            actionsGrid.Children.Add(deletedButton, 2, 0);
            actionsGrid.Children.Add(CreateLinkButton("Elimina Oratore", 12, "Oratore.IsEliminato", Handle_ClickedDefinitivo), 2, 1);
            actionsGrid.Children.Add(CreateLinkButton("Rendi App Admin", 12, "IsSetAdmin", Handle_ClickedAdmin), 2, 1);

            details.Children.Add(actionsGrid);

            // Frequency legend
            var legendGrid = new Grid
            {
                Margin = new Thickness(5, 0, 5, 0)
            };
            legendGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            legendGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < 3; i++)
            {
                legendGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                legendGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            }

            var legendTitle = CreateLegendText("Frequenza svolgimento:", LayoutOptions.StartAndExpand);
            legendGrid.Children.Add(legendTitle, 0, 0);
            Grid.SetColumnSpan(legendTitle, 6);
            legendGrid.Children.Add(CreateLegendSwatch("Giallo"), 0, 1);
            legendGrid.Children.Add(CreateLegendText("bassa", LayoutOptions.Start), 1, 1);
            legendGrid.Children.Add(CreateLegendSwatch("Arancio"), 2, 1);
            legendGrid.Children.Add(CreateLegendText("media", LayoutOptions.Start), 3, 1);
            legendGrid.Children.Add(CreateLegendSwatch("Rosso"), 4, 1);
            legendGrid.Children.Add(CreateLegendText("alta", LayoutOptions.Start), 5, 1);

            details.Children.Add(legendGrid);

            var talksHeader = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            talksHeader.Children.Add(new Label
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Font = Font.SystemFontOfSize(10),
                Margin = new Thickness(5, 10, 10, 0),
                Text = "Discorsi:",
                TextColor = Color.Gray
            });
            details.Children.Add(talksHeader);

            header.Children.Add(details);
            root.Children.Add(header);

            // Short list
            ListaDiscorsiShort = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = false
            };
            ListaDiscorsiShort.SetBinding(VisualElement.IsVisibleProperty, "IsShortList");
            ListaDiscorsiShort.ItemSelected += OnItemSelected;
            ListaDiscorsiShort.ItemTemplate = CreaTemplateDiscorso();
            ListaDiscorsiShort.Footer = CreateListFooter();
            root.Children.Add(ListaDiscorsiShort);

            // Long list
            ListaDiscorsiLong = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = true
            };
            ListaDiscorsiLong.SetBinding(VisualElement.IsVisibleProperty, "IsLongList");
            ListaDiscorsiLong.ItemSelected += OnItemSelected;
            ListaDiscorsiLong.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
            ListaDiscorsiLong.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing");
            ListaDiscorsiLong.ItemTemplate = CreaTemplateDiscorsiLunga();
            ListaDiscorsiLong.Footer = CreateListFooter();
            root.Children.Add(ListaDiscorsiLong);

            var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            RegisterElementName(nameScope, "xDiscorsoView", this);
            RegisterElementName(nameScope, "MenuSalva", MenuSalva);
            RegisterElementName(nameScope, "SearchBar", SearchBar);
            RegisterElementName(nameScope, "EntryNome", EntryNome);
            RegisterElementName(nameScope, "EntryCognome", EntryCognome);
            RegisterElementName(nameScope, "EntryTelefono", EntryTelefono);
            RegisterElementName(nameScope, "EntryMail", EntryMail);
            RegisterElementName(nameScope, "EntryCode", EntryCode);
            RegisterElementName(nameScope, "SwitchII", SwitchII);
            RegisterElementName(nameScope, "SwitchSM", SwitchSM);
            RegisterElementName(nameScope, "SwitchAnziano", SwitchAnziano);
            RegisterElementName(nameScope, "SwitchAssistente", SwitchAssistente);
            RegisterElementName(nameScope, "SwitchCoord", SwitchCoord);
            RegisterElementName(nameScope, "ListaDiscorsiShort", ListaDiscorsiShort);
            RegisterElementName(nameScope, "ListaDiscorsiLong", ListaDiscorsiLong);

            Content = root;
        }

        /// <summary>
        /// Registers the element under its name and, when no StyleId was set, reuses the name as
        /// StyleId, so lookups by name and by StyleId find the same element.
        /// </summary>
        private static void RegisterElementName(INameScope nameScope, string name, Element element)
        {
            nameScope.RegisterName(name, element);
            // A StyleId that is already set is left unchanged.
            if (element.StyleId == null)
                element.StyleId = name;
        }

        private Entry CreateSpeakerEntry(string placeholder, string textPath, Keyboard keyboard)
        {
            var entry = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 14,
                Placeholder = placeholder
            };
            // A null keyboard leaves the platform default, which the name and surname entries rely
            // on.
            if (keyboard != null)
                entry.Keyboard = keyboard;
            // The handler is attached before the binding, so it also runs for text pushed in from
            // Oratore, not only for typing.
            entry.TextChanged += Handle_OratChanged;
            entry.SetBinding(VisualElement.IsEnabledProperty, "IsOratore");
            // OneWay: typed text never flows back to Oratore; edits are only seen through
            // Handle_OratChanged.
            entry.SetBinding(Entry.TextProperty, textPath, BindingMode.OneWay);
            return entry;
        }

        /// <summary>
        /// A null text leaves Text unset so the caller can bind it instead, as the deleted-state
        /// button does with TestoEliminato.
        /// </summary>
        private static Button CreateLinkButton(string text, double fontSize, string visiblePath, EventHandler clicked)
        {
            var button = new Button
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = LinkColor,
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent
            };
            // Visibility follows the given binding path, so each action appears only for the role
            // flag passed in.
            button.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            button.Clicked += clicked;
            if (text != null)
                button.Text = text;
            button.Font = Font.SystemFontOfSize(fontSize);
            return button;
        }

        private static Label CreateRoleLabel(string text, double fontSize, Thickness margin)
        {
            return new Label
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.Gray,
                FontSize = fontSize,
                Text = text,
                Margin = margin
            };
        }

        private static Switch CreateRoleSwitch(string toggledPath, EventHandler<ToggledEventArgs> toggled)
        {
            var roleSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.Center
            };
            roleSwitch.Toggled += toggled;
            // Only coordinators can change roles.
            roleSwitch.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
            roleSwitch.Margin = new Thickness(5, 0, 10, 0);
            // OneWay keeps the model unchanged on toggle; the Toggled handler alone reacts, and it
            // also fires when the binding sets the value.
            roleSwitch.SetBinding(Switch.IsToggledProperty, toggledPath, BindingMode.OneWay);
            return roleSwitch;
        }

        private static Label CreateLegendText(string text, LayoutOptions horizontalOptions)
        {
            var label = new Label
            {
                HorizontalOptions = horizontalOptions,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Gray
            };
            label.Font = Font.SystemFontOfSize(10);
            label.Text = text;
            return label;
        }

        /// <summary>
        /// colorPath names a colour property on the binding context, such as Giallo, Arancio or
        /// Rosso.
        /// </summary>
        private static Label CreateLegendSwatch(string colorPath)
        {
            var label = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                Font = Font.SystemFontOfSize(10),
                Text = "    "
            };
            // The swatch is four spaces so the label has width; its colour comes only from the
            // bound background.
            label.SetBinding(VisualElement.BackgroundColorProperty, colorPath);
            return label;
        }

        /// <summary>
        /// Called once per list because a view can have only one parent, so the two lists cannot
        /// share a footer.
        /// </summary>
        private static StackLayout CreateListFooter()
        {
            var footer = new StackLayout();
            // A one-unit light-gray line separates the last talk from the padding below.
            footer.Children.Add(new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Color = Color.LightGray
            });
            // Blank labels pad the end of the list so the last talk can scroll clear of the bottom
            // edge.
            footer.Children.Add(new Label { Text = "  " });
            footer.Children.Add(new Label { Text = "  " });
            footer.Children.Add(new Label { Text = "  " });
            return footer;
        }
    }
}
