/*
 * Code-behind for a resource dictionary whose entries are declared in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            // Fills this dictionary with the entries declared in its XAML.
            InitializeComponent();
        }
    }
}
