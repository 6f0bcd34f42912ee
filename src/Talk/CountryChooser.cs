/*
 * Lets the user pick a country and stores its image source in country1 of the view model shared as
 * the ProfileVM resource.
 */
using Xamarin.Forms;
using TALK;

namespace TALK
{
   public partial class CountryChooser : ContentPage
    {
        /// <summary>
        /// Runs before the constructor, so ProfileVM must already be registered.
        /// </summary>
        profileViewModel _ProfileVM = (profileViewModel)Xamarin.Forms.Application.Current.Resources["ProfileVM"];
        public CountryChooser()
        {
            InitializeComponent();
            // Shows this flag until a country is chosen; an earlier choice stays.
            if (string.IsNullOrEmpty(_ProfileVM.country1))
                _ProfileVM.country1 = "fr_fr.png";
        }

       void CountryList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
       {
           var chosen = (country)e.SelectedItem;
           // Replaces any earlier choice, including the default flag.
           _ProfileVM.country1 = chosen.source;
       }

   }
}
