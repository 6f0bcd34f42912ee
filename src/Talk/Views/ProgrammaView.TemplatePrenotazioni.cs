/*
 * Builds the list-cell template for ProgrammaView, one ViewCell per item laid out as a four-row,
 * two-column Grid showing a date, the speaker's name, a provisional mark, a congregation and a
 * talk number with its theme. CreaTemplatePrenotazioni supplies a factory that creates fresh
 * labels and two contact buttons for every cell, and each text binds to a path on the item, such
 * as DataDiscorso, Oratore.Nome or Discorso.Tema. The ConBinding helper attaches a binding and
 * hands the same element back, so bound views can be written inline inside collection
 * initializers. Clicks on the phone and mail buttons go to TelClick and MailClick, with the bound
 * contact value carried in each button's CommandParameter.
 */
using Xamarin.Forms;
using XamForms.Controls;

namespace Talk.Views
{
	public partial class ProgrammaView : ContentPage
	{
        /// <summary>
        /// Sets the binding and returns the same element, still typed as T, so the call can stand
        /// wherever a view is expected in an initializer. Nesting two calls gives one view two
        /// bindings, as the provisional-mark label does with IsVisible and BackgroundColor.
        /// </summary>
        private static T ConBinding<T>(T elemento, BindableProperty proprieta, BindingBase binding) where T : BindableObject
        {
            elemento.SetBinding(proprieta, binding);
            return elemento;
        }

        /// <summary>
        /// Each call returns a new DataTemplate, but the layout it produces is the same for every
        /// item in the list.
        /// </summary>
        private DataTemplate CreaTemplatePrenotazioni()
        {
            // Xamarin.Forms runs this lambda whenever the list needs a new cell, so the buttons,
            // handlers and bindings below exist once per cell and resolve against the item that
            // becomes that cell's BindingContext.
            return new DataTemplate(() =>
            {
                var telefono = new Button
                {
                    BorderColor = Xamarin.Forms.Color.Transparent,
                    BackgroundColor = Xamarin.Forms.Color.Transparent, WidthRequest = 40,
                    HorizontalOptions=LayoutOptions.Start,
                    Image = "icon_telefono",
                };
                // No Command is set, so CommandParameter only carries the speaker's phone value;
                // TelClick receives this button as sender and can read the value from it.
                telefono.SetBinding(Button.CommandParameterProperty, new Binding("Oratore.Telefono"));
                // Subscribing here ties the handler to this cell's own button instance, since
                // every cell builds its own.
                telefono.Clicked += TelClick;

                // The mail button sits in the same grid cell as the phone button, in column 1
                // spanning rows 0 and 1. They stay apart only because one is aligned Start and the
                // other End.
                var mail = new Button
                {
                    BorderColor = Xamarin.Forms.Color.Transparent,
                    BackgroundColor = Xamarin.Forms.Color.Transparent, WidthRequest = 30,
                    HorizontalOptions=LayoutOptions.End,
                    Image = "icon_mail",
                };
                // Same pattern as the phone button: the bound Oratore.Mail value travels in
                // CommandParameter for MailClick.
                mail.SetBinding(Button.CommandParameterProperty, new Binding("Oratore.Mail"));
                mail.Clicked += MailClick;

                // The cell's view is a StackLayout whose only child is the Grid; the Grid's margin
                // of 5 on left, right and bottom, with none on top, spaces neighbouring cells.
                // Columns split the width 4 to 1.5, so column 0 gets 4/5.5 of it: on 320 units
                // that is about 233 against 87, enough for the 40- and 30-wide buttons side by
                // side in column 1.
                return new ViewCell
                {
                    StyleId = "none",
                    View = new StackLayout
                    {
                        Children =
                        {
                        new Grid
                        {
                            // There are four auto-height rows: date, speaker, congregation, and
                            // talk number with its theme. The contact buttons sit in column 1
                            // beside the first two.
                            RowDefinitions =
                            {
                              new RowDefinition { Height = GridLength.Auto },
                              new RowDefinition { Height = GridLength.Auto },
                              new RowDefinition { Height = GridLength.Auto },
                              new RowDefinition { Height = GridLength.Auto },
                            },
                            ColumnDefinitions =
                            {
                              new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star)},
                              new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star)},
                            },
                            Margin = new Thickness(5, 0, 5, 5),

                        Children =
                        {
                           { ConBinding(new Label {
                                FontAttributes=Xamarin.Forms.FontAttributes.Bold,
                                TextColor=Xamarin.Forms.Color.Teal,
                                FontSize=14,
                            }, Label.TextProperty, new Binding("DataDiscorso")), 0, 0 },
                          { new StackLayout
                          {
                             // After the name comes a blank four-space label as the
                             // provisional mark. Its visibility follows IsProvvisorio, and its
                             // background binds with path "." to the COLORE_DA_CONFERMARE setting
                             // as source, not to the item. The spaces give the label width so the
                             // colour shows as a small block.
                             Orientation = StackOrientation.Horizontal,
                             Children={
                                    ConBinding(new Label
                                    {
                                        FontAttributes=Xamarin.Forms.FontAttributes.Bold,
                                        FontSize=18,
                                    }, Label.TextProperty, new Binding("Oratore.Nome")),
                                    ConBinding(new Label
                                    {
                                        FontAttributes=Xamarin.Forms.FontAttributes.Bold,
                                        FontSize=18,
                                    }, Label.TextProperty, new Binding("Oratore.Cognome")),
                                    ConBinding(ConBinding(new Label{
                                        HorizontalOptions=LayoutOptions.Start,
                                        VerticalOptions=LayoutOptions.Center,
                                        Text = "    ",
                                        Font = Font.SystemFontOfSize(10)},
                                        VisualElement.IsVisibleProperty, new Binding("IsProvvisorio")),
                                        VisualElement.BackgroundColorProperty, new Binding(".", source: Talk.Utils.Settings.COLORE_DA_CONFERMARE)),
                            }}, 0, 1 },
                          { new StackLayout
                          {
                             // Added with two numbers, a child goes to column then row, so this
                             // row sits at column 0, row 2; four numbers give left, right, top and
                             // bottom, with right and bottom exclusive.
                             Orientation = StackOrientation.Horizontal,
                             Children={
                                    new Label
                                    {
                                       // The ESTERNO text is constant and appears in every cell
                                       // whatever the item holds, followed by the bound
                                       // congregation name at the same size.
                                       FontAttributes=Xamarin.Forms.FontAttributes.Bold,
                                       Text = "ESTERNO",  FontSize=12
                                    },
                                    ConBinding(new Label
                                    {
                                        TextColor=Xamarin.Forms.Color.Teal,
                                        FontSize=12,
                                    }, Label.TextProperty, new Binding("Congregazione.Nome")),
                            }}, 0, 2 },
                          { telefono, 1, 2, 0, 2 },
                          { mail, 1, 2, 0, 2 },
                          { new StackLayout{
                             // This row is placed in row 3 across columns 0 and 1, so it spans
                             // both columns beneath the contact buttons.
                             Orientation = StackOrientation.Horizontal,
                                Children = { ConBinding(new Label {FontAttributes=Xamarin.Forms.FontAttributes.Bold,
                                        TextColor=Xamarin.Forms.Color.White,
                                        BackgroundColor=Xamarin.Forms.Color.Maroon, FontSize=12  }, Label.TextProperty, new Binding("Discorso.Numero")),
                                        ConBinding(new Label {
                                        FontSize=12
                                        }, Label.TextProperty, new Binding("Discorso.Tema"))}}, 0, 2, 3, 4 },
                          },
                        },
                        },
                    },
                };
            });
        }
	}
  
}
