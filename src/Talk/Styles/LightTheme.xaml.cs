/*
 * Code-behind for a resource dictionary whose entries are declared in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            // Without this call, the entries declared in the XAML are never added to this
            // dictionary.
            InitializeComponent();
        }
    }
}
