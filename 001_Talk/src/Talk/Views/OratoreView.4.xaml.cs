using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Talk.Models;
using Talk.Factory;
using Talk.Data;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OratoreView : ContentPage
    {
    }
}
