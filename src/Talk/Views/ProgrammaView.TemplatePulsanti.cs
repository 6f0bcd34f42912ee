/*
 * Builds the row template for ProgrammaView's list, where each row is a transparent button in blue
 * text that shows its bound item and wires its click to Handle_Clicked.
 */
using System.Runtime.CompilerServices;
using Plugin.Calendars;
using Plugin.Calendars.Abstractions;
using Talk.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;


namespace Talk.Views
{
    public partial class ProgrammaView : ContentPage
    {
        private DataTemplate CreateEntryTemplate()
        {
            // The factory lambda runs for each cell the list creates, so every row gets its own
            // button and its own Clicked subscription.
            return new DataTemplate(() =>
            {
                var entryButton = new Button
                {
                    TextColor = Color.FromRgb(60, 118, 184),
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    FontSize = 14
                };
                entryButton.Clicked += Handle_Clicked;
                // The "." path binds the whole item, so the text comes from the item's string
                // conversion, and the next line sets that same item as CommandParameter.
                entryButton.SetBinding(Button.TextProperty, ".");
                entryButton.SetBinding(Button.CommandParameterProperty, ".");

                var entryLayout = new StackLayout();
                entryLayout.Children.Add(entryButton);

                var entryCell = new ViewCell
                {
                    StyleId = "none",
                    View = entryLayout
                };
                return entryCell;
            });
        }
    }
}
