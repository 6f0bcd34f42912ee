using Talk.Models;
using Xamarin.Forms;

namespace Talk.Views
{
    /// <summary>
    /// Tablet layout of the speakers, like DiscorsoTabletView: the list stays as master and the
    /// chosen speaker's page fills the detail.
    /// </summary>
    public class OratoreTabletView : MasterDetailPage
    {
        public OratoreTabletView()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            MasterBehavior = MasterBehavior.Split;

            Title = "Oratori";

            var oratore = new OratoreView();
            Master = new NavigationPage(oratore)
            {
                Title = "Oratori",
            };

            // Placeholder detail shown until a speaker is picked.
            Detail = new NavigationPage(new ContentPage
            {
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White,
                    Children = {
                        new Label
                        {
                            Text = "Seleziona un Oratore",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                        }
                    }
                },
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0),
                BackgroundColor = Color.Silver
            });

            oratore.ItemSelected = OratoreSelected;
        }

        void OratoreSelected(Oratore oratore)
        {
            Detail = new NavigationPage(new DiscorsoView(oratore))
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };
        }
    }
}
