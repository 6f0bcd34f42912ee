/*
 * Builds a split-screen tablet page for editing an appointment, with the AppuntamentoView form on
 * the left and a detail pane on the right. The constructor hands all four arguments to the form
 * and then assigns its callbacks. Each callback replaces the whole detail pane with a picker page
 * wrapped in a fresh NavigationPage, so no earlier picker stays on a back stack. The congregation
 * and speaker pickers receive the form instance itself, while the talk picker receives only the
 * flag and the speaker.
 */
using System;
using Talk.Models;
using Xamarin.Forms;

namespace Talk.Views.Tablet
{
    public class AppuntamentoTabletView : MasterDetailPage
    {
        public AppuntamentoTabletView(bool isInterno, DateTime data, Programma programma, bool isCoordinatore)
        {
            // Split keeps the form and the picker visible together.
            MasterBehavior = MasterBehavior.Split;
            var appuntamentoView = new AppuntamentoView(isInterno, data, programma, isCoordinatore);
            var master = new NavigationPage(appuntamentoView)
            {
                Title = "Appuntamento",
            };

            Master = master;

            // Placeholder detail until a picker is requested; the 0.5 left padding on non-iOS
            // exposes the silver background as a divider.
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
                            Text = "Appuntamento",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                        }
                    }
                },
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0),
                BackgroundColor = Color.Silver
            });



            // These assignments run after both panes exist, so every callback can replace Detail
            // immediately.
            appuntamentoView.CongSelected = CongSelected;
            appuntamentoView.OratoreSelected = OratoreSelected;
            appuntamentoView.DiscorsoSelected = DiscorsoSelected;
            // Pops the top page of this page's own navigation stack when the form asks to close.
            appuntamentoView.CloseMaster = () => {
                Navigation.PopAsync();
            };


        }
        void CongSelected(AppuntamentoView appuntamentoView, Congregazione congregazione)
        {
            // Receives the form instance plus the current congregation, which may be whatever
            // value the form passes.
            var view = new SelezionaCongregazione(appuntamentoView, congregazione);
            var detailPage = new NavigationPage(view)
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };
            Detail = detailPage;
        }

        void OratoreSelected(AppuntamentoView appuntamentoView, DateTime data, Congregazione congregazioneApp, Congregazione congregazione, Discorso discorso)
        {
            // Receives the date, two congregations and the talk as the form supplies them, so the
            // picker can be narrowed by all of them.
            var view = new SelezionaOratore(appuntamentoView, data, congregazioneApp, congregazione, discorso);
            var detailPage = new NavigationPage(view)
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };
            Detail = detailPage;
        }


        void DiscorsoSelected(bool isInterno, Oratore oratore)
        {

            // Unlike the other pickers, this one gets no reference to the form.
            var page = new SelezionaDiscorso(isInterno, oratore);
            var detailPage = new NavigationPage(page)
            {
                BackgroundColor = Color.Silver,
                Padding = new Thickness(Device.RuntimePlatform == Device.iOS ? 0 : 0.5, 0, 0, 0)
            };
            Detail = detailPage;
        }

        /// <summary>
        /// Pops the top page of this page's navigation stack, as the lambda assigned in the
        /// constructor does.
        /// </summary>
        void CloseMaster()
        {
            Navigation.PopAsync();
        }

    }
}
