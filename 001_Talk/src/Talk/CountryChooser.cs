using Xamarin.Forms;
using TALK;

namespace TALK
{
   public partial class CountryChooser : ContentPage
    {
        profileViewModel _ProfileVM = (profileViewModel)Xamarin.Forms.Application.Current.Resources["ProfileVM"];
        public CountryChooser()
        {
            InitializeComponent();
            // Each new page resets the selection to this flag, replacing any earlier choice.
            _ProfileVM.country1 = "fr_fr.png";
        }

       void iItemSelected(object sender, SelectedItemChangedEventArgs e)
       {
           var c = (country)e.SelectedItem;
           _ProfileVM.country1 = c.source;
       }

   }
}
