/*
 * Builds the page in code: a save item, a search bar, a congregation form and three lists, each
 * shown by a BindingContext flag.
 */
using Xamarin.Forms;
using Talk.Views.Helper;

namespace Talk.Views
{
	public partial class OratoreView : ContentPage
	{
		ToolbarItem MenuSalva;
		SearchBar SearchBar;
		/// <summary>
		/// Text binds one way, so edits reach code only through Handle_CongChanged.
		/// </summary>
		Entry EntryNome, EntryIndirizzo, EntryGiorno, EntryOra, EntryVideo;
		ListView ListaOratoriShortSel, ListaOratoriShortNotSel, ListaOratoriLong;

		/// <summary>
		/// Builds the page in code; bindings resolve against BindingContext, set elsewhere.
		/// </summary>
		private void InitializeComponent()
		{
			var linkColor = Color.FromRgb(60, 118, 184);

			Resources = new ResourceDictionary();
			Resources.Add("converter", new OratoreConverter());
			BackgroundColor = Color.White;

			MenuSalva = new ToolbarItem
			{
				StyleId = "MenuSalva",
				Order = ToolbarItemOrder.Primary,
				Text = "Salva",
				Priority = 0
			};
			MenuSalva.Clicked += Handle_SalvaClicked;
			MenuSalva.SetBinding(MenuItem.IsEnabledProperty, "IsSave");
			ToolbarItems.Add(MenuSalva);

			var mainLayout = new StackLayout();

			SearchBar = new Xamarin.Forms.SearchBar
			{
				StyleId = "SearchBar",
				Placeholder = "cerca per nominativo..."
			};
			SearchBar.SetBinding(VisualElement.IsVisibleProperty, "IsLongList");
			SearchBar.SetBinding(Xamarin.Forms.SearchBar.SearchCommandProperty, "SearchCommand");
			SearchBar.SetBinding(Xamarin.Forms.SearchBar.SearchCommandParameterProperty, new Binding("Text", source: SearchBar));
			SearchBar.TextChanged += Handle_TextChanged;
			mainLayout.Children.Add(SearchBar);

			var headerLayout = new StackLayout
			{
				BackgroundColor = Color.FromRgb(232, 232, 232)
			};

			var grid = new Grid
			{
				Margin = new Thickness(5, 0, 5, 5)
			};
			grid.SetBinding(VisualElement.IsVisibleProperty, "IsShortListSel");
			for (int row = 0; row < 7; row++)
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			var adminOnlyLabel = new Label
			{
				Margin = new Thickness(0, 5, 0, 0),
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
				Text = "Dati modificabili dal solo Admin",
				TextColor = Color.Gray
			};
			Grid.SetRow(adminOnlyLabel, 0);
			Grid.SetColumn(adminOnlyLabel, 0);
			Grid.SetColumnSpan(adminOnlyLabel, 3);
			adminOnlyLabel.SetBinding(VisualElement.IsVisibleProperty, "IsNotCoordinatore");
			grid.Children.Add(adminOnlyLabel);

			EntryNome = new Entry
			{
				StyleId = "EntryNome",
				FontSize = 14,
				Placeholder = "Nome Congregazione"
			};
			Grid.SetRow(EntryNome, 1);
			Grid.SetColumn(EntryNome, 0);
			Grid.SetColumnSpan(EntryNome, 3);
			EntryNome.TextChanged += Handle_CongChanged;
			EntryNome.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
			EntryNome.SetBinding(Entry.TextProperty, "Congregazione.Nome", BindingMode.OneWay);
			grid.Children.Add(EntryNome);

			EntryIndirizzo = new Entry
			{
				StyleId = "EntryIndirizzo",
				FontSize = 14,
				Placeholder = "Indirizzo"
			};
			Grid.SetRow(EntryIndirizzo, 2);
			Grid.SetColumn(EntryIndirizzo, 0);
			Grid.SetColumnSpan(EntryIndirizzo, 3);
			EntryIndirizzo.TextChanged += Handle_CongChanged;
			EntryIndirizzo.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
			EntryIndirizzo.SetBinding(Entry.TextProperty, "Congregazione.Indirizzo", BindingMode.OneWay);
			grid.Children.Add(EntryIndirizzo);

			EntryGiorno = new Entry
			{
				StyleId = "EntryGiorno",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Placeholder = "Giorno"
			};
			Grid.SetRow(EntryGiorno, 3);
			Grid.SetColumn(EntryGiorno, 0);
			EntryGiorno.TextChanged += Handle_CongChanged;
			EntryGiorno.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
			EntryGiorno.SetBinding(Entry.TextProperty, "Congregazione.Giorno", BindingMode.OneWay);
			grid.Children.Add(EntryGiorno);

			EntryOra = new Entry
			{
				StyleId = "EntryOra",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Placeholder = "Ora"
			};
			Grid.SetRow(EntryOra, 3);
			Grid.SetColumn(EntryOra, 1);
			EntryOra.TextChanged += Handle_CongChanged;
			EntryOra.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
			EntryOra.SetBinding(Entry.TextProperty, "Congregazione.Ora", BindingMode.OneWay);
			grid.Children.Add(EntryOra);

			var gpsButton = new Button
			{
				HorizontalOptions = LayoutOptions.Center,
				TextColor = linkColor,
				WidthRequest = 60,
				BorderColor = Color.Transparent,
				HeightRequest = 30,
				BackgroundColor = Color.Transparent,
				Text = "GPS >",
				FontSize = 14
			};
			Grid.SetRow(gpsButton, 3);
			Grid.SetColumn(gpsButton, 2);
			gpsButton.SetBinding(VisualElement.IsVisibleProperty, "IsCoordinatore");
			gpsButton.Clicked += Handle_GPS;
			grid.Children.Add(gpsButton);

			EntryVideo = new Entry
			{
				StyleId = "EntryVideo",
				IsVisible = false,
				FontSize = 14,
				Placeholder = "Indirizzo Zoom, Meet, ecc.."
			};
			Grid.SetRow(EntryVideo, 4);
			Grid.SetColumn(EntryVideo, 0);
			Grid.SetColumnSpan(EntryVideo, 2);
			EntryVideo.TextChanged += Handle_CongChanged;
			EntryVideo.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
			EntryVideo.SetBinding(Entry.TextProperty, "Congregazione.Video", BindingMode.OneWay);
			grid.Children.Add(EntryVideo);

			var videoButton = new Button
			{
				IsVisible = false,
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				WidthRequest = 40,
				HorizontalOptions = LayoutOptions.Center,
				Image = "icon_video"
			};
			Grid.SetRow(videoButton, 4);
			Grid.SetColumn(videoButton, 2);
			videoButton.Clicked += Handle_Video;
			grid.Children.Add(videoButton);

			var addOratoreButton = new Button
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = linkColor,
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				Text = "Aggiungi Oratore",
				FontSize = 14
			};
			Grid.SetRow(addOratoreButton, 4);
			Grid.SetColumn(addOratoreButton, 0);
			addOratoreButton.SetBinding(VisualElement.IsVisibleProperty, "IsCoordinatore");
			addOratoreButton.Clicked += Handle_AggiungiOratore;
			grid.Children.Add(addOratoreButton);

			var eliminatiButton = new Button
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = linkColor,
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				FontSize = 14
			};
			Grid.SetRow(eliminatiButton, 4);
			Grid.SetColumn(eliminatiButton, 1);
			Grid.SetColumnSpan(eliminatiButton, 2);
			eliminatiButton.SetBinding(VisualElement.IsVisibleProperty, "IsCoordinatore");
			eliminatiButton.Clicked += Handle_OratoriEliminati;
			eliminatiButton.SetBinding(Button.TextProperty, "TestoEliminati");
			grid.Children.Add(eliminatiButton);

			var deleteCongregazioneButton = new Button
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = linkColor,
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				Text = "Elimina Congregazione",
				FontSize = 14
			};
			Grid.SetRow(deleteCongregazioneButton, 5);
			Grid.SetColumn(deleteCongregazioneButton, 1);
			Grid.SetColumnSpan(deleteCongregazioneButton, 2);
			deleteCongregazioneButton.SetBinding(VisualElement.IsVisibleProperty, "IsAdmin");
			deleteCongregazioneButton.Clicked += Handle_EliminaCongregazione;
			grid.Children.Add(deleteCongregazioneButton);

			var attiviLabel = new Label
			{
				FontSize = 14,
				Margin = new Thickness(5, 10, 10, 0),
				Text = "Elenco oratori attivi:",
				TextColor = Color.Gray
			};
			attiviLabel.SetBinding(VisualElement.IsVisibleProperty, "IsAttivi");
			Grid.SetRow(attiviLabel, 6);
			Grid.SetColumn(attiviLabel, 0);
			Grid.SetColumnSpan(attiviLabel, 2);
			grid.Children.Add(attiviLabel);

			var nascostiLabel = new Label
			{
				FontSize = 14,
				Margin = new Thickness(5, 10, 10, 0),
				Text = "Elenco oratori nascosti:",
				TextColor = Color.Gray
			};
			nascostiLabel.SetBinding(VisualElement.IsVisibleProperty, "IsNascosti");
			Grid.SetRow(nascostiLabel, 6);
			Grid.SetColumn(nascostiLabel, 0);
			Grid.SetColumnSpan(nascostiLabel, 2);
			grid.Children.Add(nascostiLabel);

			headerLayout.Children.Add(grid);
			mainLayout.Children.Add(headerLayout);

			StackLayout CreateListFooter()
			{
				var footer = new StackLayout();
				footer.Children.Add(new BoxView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HeightRequest = 1,
					Color = Color.LightGray
				});
				footer.Children.Add(new Label { Text = "  " });
				footer.Children.Add(new Label { Text = "  " });
				footer.Children.Add(new Label { Text = "  " });
				return footer;
			}

			ListaOratoriShortSel = new ListView(ListViewCachingStrategy.RetainElement)
			{
				StyleId = "ListaOratoriShortSel",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HasUnevenRows = true,
				IsPullToRefreshEnabled = false
			};
			ListaOratoriShortSel.SetBinding(VisualElement.IsVisibleProperty, "IsShortListSel");
			ListaOratoriShortSel.ItemSelected += OnItemSelected;
			ListaOratoriShortSel.ItemTemplate = CreateOratoreItemTemplate();
			ListaOratoriShortSel.Footer = CreateListFooter();
			mainLayout.Children.Add(ListaOratoriShortSel);

			ListaOratoriShortNotSel = new ListView(ListViewCachingStrategy.RetainElement)
			{
				StyleId = "ListaOratoriShortNotSel",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HasUnevenRows = true,
				IsPullToRefreshEnabled = false
			};
			ListaOratoriShortNotSel.SetBinding(VisualElement.IsVisibleProperty, "IsShortListNotSel");
			ListaOratoriShortNotSel.ItemSelected += OnItemSelected;
			ListaOratoriShortNotSel.ItemTemplate = new DataTemplate(CreateOratoreDiscorsoCell);
			ListaOratoriShortNotSel.Footer = CreateListFooter();
			mainLayout.Children.Add(ListaOratoriShortNotSel);

			ListaOratoriLong = new ListView(ListViewCachingStrategy.RetainElement)
			{
				StyleId = "ListaOratoriLong",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HasUnevenRows = true,
				IsPullToRefreshEnabled = true
			};
			ListaOratoriLong.SetBinding(VisualElement.IsVisibleProperty, "IsLongList");
			ListaOratoriLong.ItemSelected += OnItemSelected;
			ListaOratoriLong.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
			ListaOratoriLong.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing");
			ListaOratoriLong.ItemTemplate = new DataTemplate(CreateOratoreCell);
			ListaOratoriLong.Footer = CreateListFooter();
			mainLayout.Children.Add(ListaOratoriLong);

			Content = mainLayout;
		}
	}
}
