/*
 * Page that copies the privacy text from App.Circoscrizione into its own property and binds to
 * itself so its markup can show it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyView : ContentPage
    {
        public string Privacy { get; set; }
        public PrivacyView()
        {
            InitializeComponent();
            this.Privacy = App.Circoscrizione.Privacy;
            // This comes after Privacy is filled because the property sends no change notice, so
            // later assignments would not reach bindings.
            BindingContext = this;
        }
    }
}
