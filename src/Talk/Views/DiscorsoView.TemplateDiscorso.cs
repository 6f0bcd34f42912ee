/*
 * Builds the row template for a list: each row is a ViewCell holding a three-row, three-column
 * grid of labels bound to the row item. The number, hymn and rating sit on the top row, the theme
 * wraps across the middle row, and a red warning shows on the bottom row only when the item is
 * flagged.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
	public partial class DiscorsoView : ContentPage
	{
		#region Template
		private DataTemplate CreaTemplateDiscorso()
		{
			// The factory lambda runs once per created cell, so every row gets its own grid and
			// labels rather than sharing one set.
			return new DataTemplate(() =>
			{
				// The two star rows split leftover height 1:1.5 after the auto row, and columns
				// split width 1:5:1. For example, a 350-wide row minus 10 of side margin leaves
				// 340, giving about 48.6, 242.9 and 48.6.
				var griglia = new Grid
				{
					Margin = new Thickness(5.0, 4.0, 5.0, 0.0),
					RowDefinitions =
					{
						new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) },
						new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) },
						new RowDefinition { Height = GridLength.Auto },
					},
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(5.0, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) },
					},
				};

				var labelNumero = new Label
				{
					HorizontalOptions = LayoutOptions.Start,
					TextColor = Color.White,
					FontAttributes = FontAttributes.Bold,
					BackgroundColor = Color.Maroon,
					FontSize = 18,
				};
				// The dotted path reads the Numero property of the item's Discorso object.
				labelNumero.SetBinding(Label.TextProperty, "Discorso.Numero");
				Grid.SetRow(labelNumero, 0);
				Grid.SetColumn(labelNumero, 0);
				griglia.Children.Add(labelNumero);

				var labelValutazione = new Label
				{
					HorizontalOptions = LayoutOptions.End,
					TextColor = Color.White,
					FontAttributes = FontAttributes.Bold,
					Margin = new Thickness(0.0, 10.0, 0.0, 0.0),
					FontSize = 10,
				};
				// Both the background colour and the text come from the row item itself, not from
				// Discorso.
				labelValutazione.SetBinding(VisualElement.BackgroundColorProperty, "Colore");
				labelValutazione.SetBinding(Label.TextProperty, "ValutazioneDiscorso");
				Grid.SetRow(labelValutazione, 0);
				Grid.SetColumn(labelValutazione, 2);
				griglia.Children.Add(labelValutazione);

				var labelTema = new Label
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Start,
					LineBreakMode = LineBreakMode.WordWrap,
					FontAttributes = FontAttributes.Bold,
					FontSize = 16,
				};
				labelTema.SetBinding(Label.TextProperty, "Discorso.Tema");
				Grid.SetRow(labelTema, 1);
				Grid.SetColumn(labelTema, 0);
				// Spanning all three columns lets the wrapped theme use the full row width.
				Grid.SetColumnSpan(labelTema, 3);
				griglia.Children.Add(labelTema);

				var labelCantico = new Label
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Start,
					FontSize = 10,
				};
				labelCantico.SetBinding(Label.TextProperty, "NumeroCantico");
				Grid.SetRow(labelCantico, 0);
				Grid.SetColumn(labelCantico, 1);
				griglia.Children.Add(labelCantico);

				var labelOscurato = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					TextColor = Color.Red,
					Text = "Schema non più disponibile",
					FontSize = 12,
				};
				// The text is fixed; only visibility follows Discorso.IsOscurato.
				labelOscurato.SetBinding(VisualElement.IsVisibleProperty, "Discorso.IsOscurato");
				Grid.SetRow(labelOscurato, 2);
				Grid.SetColumn(labelOscurato, 0);
				// Spanning only two columns leaves column 2 of the bottom row empty.
				Grid.SetColumnSpan(labelOscurato, 2);
				griglia.Children.Add(labelOscurato);

				return new ViewCell
				{
					StyleId = "none",
					View = griglia,
				};
			});
		}
		#endregion
	}
}
