/*
 * Builds in code the list cell for one speaker item, as a grid of five auto-height rows and four
 * columns whose labels and buttons bind to the cell's binding context. Column 0 holds name,
 * congregation, talk count, phone and email. Phone and mail icon buttons pass their bound values
 * to TelClick and MailClick through CommandParameter. A detail button in the last column passes
 * the whole item to DetailClick. CreateRuoloLabel supplies the role badges at the bottom right,
 * each shown or hidden by its own bound property.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;

namespace Talk.Views
{
	public partial class OratoreView : ContentPage
	{
		private ViewCell CreateOratoreCell ()
		{
			var cell = new ViewCell { StyleId = "none" };

			var grid = new Grid { Margin = new Thickness (5, 0, 5, 5) };
			grid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			// Star weights total 6, so column 0 gets 4/6 (about 67%) of the width, columns 1 and 2
			// get 10% and about 18%, and the detail column gets 5%.
			grid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (4, GridUnitType.Star) });
			grid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (0.6, GridUnitType.Star) });
			grid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1.1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (0.3, GridUnitType.Star) });

			var nameLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			Grid.SetRow (nameLayout, 0);
			Grid.SetColumn (nameLayout, 0);
			// Spanning columns 0 to 2 in row 0 does not collide with the icon buttons, which start
			// at row 1. Column 3 stays free for the detail button.
			Grid.SetColumnSpan (nameLayout, 3);
			var nomeLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
			nomeLabel.SetBinding (Label.TextProperty, "Nome");
			nameLayout.Children.Add (nomeLabel);
			var cognomeLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
			cognomeLabel.SetBinding (Label.TextProperty, "Cognome");
			nameLayout.Children.Add (cognomeLabel);
			grid.Children.Add (nameLayout);

			var congregazioneLabel = new Label { TextColor = Color.Teal, FontSize = 12 };
			Grid.SetRow (congregazioneLabel, 1);
			Grid.SetColumn (congregazioneLabel, 0);
			congregazioneLabel.SetBinding (Label.TextProperty, "Congregazione.Nome");
			grid.Children.Add (congregazioneLabel);

			var discorsiLabel = new Label { TextColor = Color.Maroon, FontSize = 12 };
			Grid.SetRow (discorsiLabel, 2);
			Grid.SetColumn (discorsiLabel, 0);
			// The talk count is bound as is, with no converter or format, so the label shows the
			// raw value of NumeroDiscorsi.
			discorsiLabel.SetBinding (Label.TextProperty, "NumeroDiscorsi");
			grid.Children.Add (discorsiLabel);

			var telefonoLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			Grid.SetRow (telefonoLayout, 3);
			Grid.SetColumn (telefonoLayout, 0);
			telefonoLayout.Children.Add (new Label { TextColor = Color.Gray, Text = "Telefono", FontSize = 12 });
			var telefonoLabel = new Label { FontSize = 12 };
			telefonoLabel.SetBinding (Label.TextProperty, "Telefono");
			telefonoLayout.Children.Add (telefonoLabel);
			grid.Children.Add (telefonoLayout);

			var mailLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			Grid.SetRow (mailLayout, 4);
			Grid.SetColumn (mailLayout, 0);
			// Email spans columns 0 and 1 in row 4, which is free because the phone button covers
			// only rows 1 to 3. Column 2 of row 4 holds the role badges.
			Grid.SetColumnSpan (mailLayout, 2);
			mailLayout.Children.Add (new Label { TextColor = Color.Gray, Text = "Email", FontSize = 12 });
			var mailLabel = new Label { TextColor = Color.Black, FontSize = 12 };
			mailLabel.SetBinding (Label.TextProperty, "Mail");
			mailLayout.Children.Add (mailLabel);
			grid.Children.Add (mailLayout);

			var telButton = new Button {
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				WidthRequest = 40,
				HorizontalOptions = LayoutOptions.Start,
				Image = "icon_telefono"
			};
			Grid.SetRow (telButton, 1);
			Grid.SetColumn (telButton, 1);
			// Rows 1 to 3 match the congregation, talks and phone rows. If this span were extended
			// to row 4, the button would overlap the email text.
			Grid.SetRowSpan (telButton, 3);
			// The button carries the phone text as its CommandParameter, so the click handler can
			// read it from the sender rather than from the row item.
			telButton.SetBinding (Button.CommandParameterProperty, "Telefono");
			telButton.Clicked += TelClick;
			grid.Children.Add (telButton);

			var mailButton = new Button {
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				WidthRequest = 30,
				HorizontalOptions = LayoutOptions.End,
				Image = "icon_mail"
			};
			Grid.SetRow (mailButton, 1);
			Grid.SetColumn (mailButton, 2);
			Grid.SetRowSpan (mailButton, 3);
			mailButton.SetBinding (Button.CommandParameterProperty, "Mail");
			mailButton.Clicked += MailClick;
			grid.Children.Add (mailButton);

			var ruoliLayout = new StackLayout {
				HorizontalOptions = LayoutOptions.End,
				Orientation = StackOrientation.Horizontal
			};
			Grid.SetRow (ruoliLayout, 4);
			Grid.SetColumn (ruoliLayout, 2);
			// Badges appear left to right in this order. A badge whose property is false is hidden
			// and takes no space, so the visible ones close up toward the right edge.
			ruoliLayout.Children.Add (CreateRuoloLabel ("IsAnziano", Color.Teal, " A "));
			ruoliLayout.Children.Add (CreateRuoloLabel ("IsSM", Color.Navy, " SM "));
			ruoliLayout.Children.Add (CreateRuoloLabel ("IsCoordinatore", Color.Maroon, "ADM"));
			ruoliLayout.Children.Add (CreateRuoloLabel ("IsAssistente", Color.Gray, "ASS"));
			grid.Children.Add (ruoliLayout);

			var detailButton = new Button {
				HorizontalOptions = LayoutOptions.EndAndExpand,
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				Image = "icon_detail"
			};
			// Reads the "converter" resource directly from this page's Resources, so
			// InitializeComponent must have run to add that key; a missing key throws
			// KeyNotFoundException when the cell is built. The converter turns
			// OrId into the button's visibility.
			detailButton.SetBinding (VisualElement.IsVisibleProperty, new Binding ("OrId", converter: (IValueConverter)Resources["converter"]));
			Grid.SetRow (detailButton, 0);
			Grid.SetColumn (detailButton, 3);
			Grid.SetRowSpan (detailButton, 5);
			// The "." path binds the entire item, so DetailClick can get the whole record rather
			// than a single field.
			detailButton.SetBinding (Button.CommandParameterProperty, ".");
			detailButton.Clicked += DetailClick;
			grid.Children.Add (detailButton);

			cell.View = grid;
			return cell;
		}

		/// <summary>
		/// Creates a fixed-text, white-on-colour badge. Its visibility follows the property at
		/// visibilityPath on the binding context. The method uses no page state, which is why it
		/// can be static.
		/// </summary>
		private static Label CreateRuoloLabel (string visibilityPath, Color background, string text)
		{
			var label = new Label {
				FontAttributes = FontAttributes.Bold,
				BackgroundColor = background,
				TextColor = Color.White,
				Text = text,
				FontSize = 12
			};
			label.SetBinding (VisualElement.IsVisibleProperty, visibilityPath);
			return label;
		}
	}
}
