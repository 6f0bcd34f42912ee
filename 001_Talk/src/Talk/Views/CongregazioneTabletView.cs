using Xamarin.Forms;

namespace Talk.Views
{
    /// <summary>
    /// Tablet layout of the congregations, like DiscorsoTabletView: the list stays as master and
    /// the chosen congregation's speakers, or the form for a new congregation, fill the detail.
    /// </summary>
    public class CongregazioneTabletView : MasterDetailPage
    {
        public CongregazioneTabletView()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            MasterBehavior = MasterBehavior.Split;

            Title = "Congregazioni";

            var congregazione = new CongregazioneView();
            Master = new NavigationPage(congregazione)
            {
                Title = "Congregazioni",
            };

            Svuota();

            congregazione.ItemSelected = c => MostraDettaglio(new OratoreView(c));
            congregazione.NuovaSelected = () => MostraDettaglio(new NuovaCongregazioneView(null));

            // OratoreView sends this on tablets once it has deleted the congregation shown here.
            MessagingCenter.Subscribe<string>(this, "SvuotaCongregazione", (sender) => Svuota());
        }

        /// <summary>
        /// Shows the placeholder detail, as before any congregation is picked.
        /// </summary>
        void Svuota()
        {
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
                            Text = "Seleziona una Congregazione",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                        }
                    }
                },
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0),
                BackgroundColor = Color.Silver
            });
        }

        void MostraDettaglio(Page view)
        {
            Detail = new NavigationPage(view)
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };
        }
    }
}
