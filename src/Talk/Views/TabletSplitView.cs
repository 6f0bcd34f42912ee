using Xamarin.Forms;

namespace Talk.Views
{
    /// <summary>
    /// The tablet pages written like DiscorsoTabletView: the list page stays as master, and a
    /// placeholder, or the page of the chosen item, fills the detail.
    /// </summary>
    public abstract class TabletSplitView : MasterDetailPage
    {
        readonly string segnaposto;

        protected TabletSplitView(string titolo, Page lista, string segnaposto)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            MasterBehavior = MasterBehavior.Split;

            Title = titolo;
            Master = new NavigationPage(lista)
            {
                Title = titolo,
            };

            this.segnaposto = segnaposto;
            Svuota();
        }

        /// <summary>
        /// Shows the placeholder detail, as before any item is picked.
        /// </summary>
        protected void Svuota()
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
                            Text = segnaposto,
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

        protected void MostraDettaglio(Page view)
        {
            Detail = new NavigationPage(view)
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };
        }
    }
}
