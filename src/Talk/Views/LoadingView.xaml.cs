/*
 * Popup page showing a busy message picked by the constructor flag. It binds to itself so the
 * markup can read Message, and it ignores the back button.
 */
using Rg.Plugins.Popup.Pages;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    public partial class LoadingView : PopupPage
    {
        public string Message { get; set; }

        public LoadingView(bool isDoc = true)
        {
            Message = isDoc ? "Generazione documento..." : "Caricamento dati...";

            InitializeComponent();

            BindingContext = this;
        }

        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
