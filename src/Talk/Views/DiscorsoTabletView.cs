/*
 * Builds a split-screen tablet page with a talk list on the left and a detail pane on the right
 * that starts as a placeholder. When the list raises its selection callback, the detail pane is
 * swapped for an OratoreView about the chosen talk.
 */
using Talk.Models;
using Xamarin.Forms;

namespace Talk.Views
{
    public class DiscorsoTabletView : MasterDetailPage
    {
        public DiscorsoTabletView()
        {

            // Hides the bar an enclosing NavigationPage would show for this page, since the master
            // and detail panes each carry their own NavigationPage bar.
            NavigationPage.SetHasNavigationBar(this, false);
            // Split keeps both panes visible side by side instead of sliding the list over the
            // detail.
            MasterBehavior = MasterBehavior.Split;

            Title = "Schemi";


            var discorsoView = new DiscorsoView();
            var master = new NavigationPage(discorsoView)
            {
                Title = "Schemi",
            };

            Master = master;

            // Placeholder shown until a talk is picked; on non-iOS the 0.5 left padding lets the
            // silver page background show as a thin divider beside the white content.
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
                            Text = "Seleziona uno Schema",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                        }
                    }
                },
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0),
                BackgroundColor = Color.Silver
            });

            // Each selection builds a new detail page rather than pushing onto the existing detail
            // stack.
            discorsoView.ItemSelected = DiscorsoSelected;


        }

        void DiscorsoSelected(Discorso discorso) {
            // The first argument is deliberately null here.
            var view = new OratoreView(null, discorso);
            var detailPage = new NavigationPage(view)
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };

            Detail = detailPage;
        }
    }
}
