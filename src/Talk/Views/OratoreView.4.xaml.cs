using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Talk.Models;

namespace Talk.Views
{
    public partial class OratoreView : ContentPage
    {
    }
}
