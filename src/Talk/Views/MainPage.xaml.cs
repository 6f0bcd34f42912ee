/*
 * Tabbed main page whose tabs depend on the current user's role. The constructor keeps the two
 * tabs declared in markup. RenderOratori creates up to three extra navigation tabs (phone or
 * tablet variants) and inserts or removes them so the page holds two, four or five tabs.
 * RenderOratoriExit trims back to the two base tabs. The first appearance with a nonzero App.Hash
 * pushes a download popup once, and each tab switch resets that tab's navigation stack.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Talk.Views.Tablet;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        /// <summary>
        /// These cache the role-dependent tabs so repeated RenderOratori calls reuse the same page
        /// instances.
        /// </summary>
        public NavigationPage navCongregazioni;
        public NavigationPage navOratori;
        public NavigationPage navSchemi;
        public NavigationPage navProgramma;
        public NavigationPage navImpostazioni;

        /// <summary>
        /// Cleared on first use so the download popup is pushed at most once for this page's
        /// lifetime.
        /// </summary>
        bool firstAppearing = true;

        public MainPage()
        {
            InitializeComponent();
            
            // Assumes the markup declares these two tabs in this order. Extra tabs are always
            // inserted in front of them, so they stay last.
            navProgramma = (NavigationPage) Children[0];
            navImpostazioni = (NavigationPage) Children[1];
        }

        /// <summary>
        /// Tab count identifies the layout: five means all three extras lead, and four means
        /// congregations plus schemes. Removing index 0 repeatedly drops the leading extras, and
        /// any other count is left unchanged.
        /// </summary>
        public void RenderOratoriExit()
        {
            if (Children.Count == 5)
            {
                Children.RemoveAt(0);
                Children.RemoveAt(0);
                Children.RemoveAt(0);
            }

            if (Children.Count == 4)
            {
                Children.RemoveAt(0);
                Children.RemoveAt(0);
            }
        }

        public void RenderOratori()
        {
            bool mostraCongrEOratori = App.Admin || ((!(App.Oratore is null)) && (App.Oratore.IsCoordinatore || App.Oratore.IsAssistente));
            bool collaboratore = App.Collaboratore;

            // anziano is a speaker who is neither coordinator, assistant, admin nor collaborator.
            bool anziano = !(App.Oratore is null) && (!(mostraCongrEOratori)) && (!App.Collaboratore);

            // Restricted roles get the phone views even on tablets. The view type is fixed only
            // while the field is still null, so a later role change keeps the existing page.
            if (Device.Idiom == TargetIdiom.Phone || collaboratore || anziano)
            {
                if (navCongregazioni is null)
                    navCongregazioni = new NavigationPage(new CongregazioneView());

                if (navOratori is null)
                    navOratori = new NavigationPage(new OratoreView());

                if (navSchemi is null)
                    navSchemi = new NavigationPage(new DiscorsoView());
            }
            else
            {
                if (navCongregazioni is null)
                    navCongregazioni = new NavigationPage(new CongregazioneTabletView());

                if (navOratori is null)
                    navOratori = new NavigationPage(new OratoreTabletView());

                if (navSchemi is null)
                    navSchemi = new NavigationPage(new DiscorsoTabletView());
            }
            
            navCongregazioni.Icon = "icon_congregazione";
            navCongregazioni.Title = "Congregazioni";

            navOratori.Icon = "icon_oratore";
            navOratori.Title = "Oratori";

            navSchemi.Icon = "icon_discorso";
            navSchemi.Title = "Schemi";


            // Brings a two- or four-tab layout up to all five so indexes 0–2 can be read back
            // below.
            if (Children.Count == 2)
            {
                Children.Insert(0, navSchemi);
                Children.Insert(0, navOratori);
                Children.Insert(0, navCongregazioni);
            }
            else if (Children.Count == 4)
            {
                Children.Insert(1, navOratori);
            }

            navCongregazioni = (NavigationPage) Children[0];
            navOratori = (NavigationPage) Children[1];
            navSchemi = (NavigationPage) Children[2];

            // From five tabs, users with no speaker or a collaborator lose all three extras.
            if (collaboratore || App.Oratore is null)
            {
                if (Children.Count == 5)
                {
                    Children.RemoveAt(0);
                    Children.RemoveAt(0);
                    Children.RemoveAt(0);
                }

                if (Children.Count == 4)
                {
                    Children.RemoveAt(0);
                    Children.RemoveAt(0);
                }
            }
            else if (mostraCongrEOratori)
            {
                // After the normalization above, a count of two or four reaches here only if it
                // wasn't one of those counts before.
                if (Children.Count == 2)
                {
                    Children.Insert(0, navSchemi);
                    Children.Insert(0, navOratori);
                    Children.Insert(0, navCongregazioni);
                }

                if (Children.Count == 4)
                {
                    Children.Insert(1, navOratori);
                }
            }
            else if (anziano)
            {
                // Example: starting from two tabs, the block above made five, so only RemoveAt(1)
                // runs. It drops the speakers tab and leaves congregations, schemes and the two
                // base tabs.
                if (Children.Count == 2)
                {
                    Children.Insert(0, navSchemi);
                    Children.Insert(0, navCongregazioni);
                }
                if (Children.Count == 5)
                {
                    Children.RemoveAt(1);
                }
            }
        }

        protected override async void OnAppearing()
        {
            if (App.Hash != 0 && firstAppearing)
            {
                // Cleared before the await so a repeat appearance while the popup opens doesn't
                // push a second one.
                firstAppearing = false;

                await PopupNavigation.Instance.PushAsync(new DownloadView("Caricamento dati...", false));
            }
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            ((NavigationPage)CurrentPage).PopToRootAsync();
        }
    }
}
