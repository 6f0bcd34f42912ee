// The host's stand-in: what a phone's renderers do for pages. Each page the app shows is marked
// platform-enabled (Forms shows a page's alerts only then) and gets Appearing/Disappearing as it
// becomes visible or hidden: the main page, tab changes, NavigationPage push and pop, modal push
// and pop (the application's own navigation keeps the modal stack), the detail of a
// MasterDetailPage, popups (the popup stand-in sends their Appearing/Disappearing and tells of each
// push). Each page that appears is printed and kept in Pages. The scroll views of a page that
// appears have their scroll requests served.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace TalkHost
{
    public sealed partial class Host
    {
        readonly List<Page> shown = new List<Page>();
        readonly HashSet<Page> visible = new HashSet<Page>();
        readonly HashSet<Page> watched = new HashSet<Page>();
        bool started;

        /// <summary>The pages that became visible, in order (the inner page before its container).</summary>
        public IReadOnlyList<Page> Pages
        {
            get { lock (gate) return shown.ToList(); }
        }

        void Watch(Application app)
        {
            app.PageAppearing += OnPageAppearing;
            app.PageDisappearing += OnPageDisappearing;
            app.DescendantAdded += (sender, e) => Enable(e.Element as Page);
            app.ModalPushing += (sender, e) => Top()?.SendDisappearing();
            app.ModalPushed += (sender, e) => Appear(e.Modal);
            app.ModalPopped += (sender, e) =>
            {
                e.Modal.SendDisappearing();
                Appear(Top());
            };
            app.PropertyChanging += (sender, e) =>
            {
                if (started && e.PropertyName == nameof(Application.MainPage) && Top() == app.MainPage)
                    app.MainPage?.SendDisappearing();
            };
            app.PropertyChanged += (sender, e) =>
            {
                if (started && e.PropertyName == nameof(Application.MainPage) && Top() == app.MainPage)
                    Appear(app.MainPage);
            };
        }

        void ShowMainPage()
        {
            started = true;
            Appear(Top());
        }

        /// <summary>The page on top: the last modal, or the main page.</summary>
        Page Top() => App.NavigationProxy.ModalStack.LastOrDefault() ?? App.MainPage;

        void Appear(Page page)
        {
            if (page == null)
                return;
            Enable(page);
            page.SendAppearing();
        }

        /// <summary>
        /// Marks the page and the pages it holds as a renderer attached to them would.
        /// IsPlatformEnabled is public in Xamarin.Forms 5.0.0.2662 (hidden from IntelliSense only).
        /// </summary>
        static void Enable(Page page)
        {
            if (page == null)
                return;
            page.IsPlatformEnabled = true;
            foreach (Page child in page.LogicalChildren.OfType<Page>())
                Enable(child);
        }

        void WatchPopups() => PopupNavigation.Instance.Pushing += OnPopupPushing;

        void UnwatchPopups() => PopupNavigation.Instance.Pushing -= OnPopupPushing;

        // Raised before the popup is on the stack and gets its Appearing.
        void OnPopupPushing(object sender, PopupNavigationEventArgs e)
        {
            Enable(e.Page);
            lock (gate)
                shown.Add(e.Page);
            Print("popup: " + Describe(e.Page));
        }

        static string Describe(Page page) =>
            page.GetType().FullName + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\"");

        void OnPageAppearing(object sender, Page page)
        {
            // A page that pushed a modal while it appeared is covered already.
            if (!(page is PopupPage) && !OnScreen(page))
                return;
            foreach (IScrollViewController scroll in Shown(page).OfType<ScrollView>())
            {
                scroll.ScrollToRequested -= OnScrollToRequested;
                scroll.ScrollToRequested += OnScrollToRequested;
            }
            lock (gate)
            {
                visible.Add(page);
                if (page is PopupPage)
                    return;
                shown.Add(page);
            }
            if (page.GetType() != typeof(NavigationPage))
                Print("page: " + Describe(page));
            if (page is FlyoutPage flyout)
                Appear(flyout.Detail);
            if (watched.Add(page))
                WatchContainer(page);
        }

        /// <summary>As a renderer: scrolls as asked (nothing is drawn; the line tells where to), then reports the scroll done.</summary>
        void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
        {
            Print("scroll: " + (e.Element == null ? e.ScrollX + "," + e.ScrollY : e.Element.GetType().Name + " \"" + Near(e.Element) + "\""));
            ((IScrollViewController)sender).SendScrollFinished();
        }

        void OnPageDisappearing(object sender, Page page)
        {
            lock (gate)
                visible.Remove(page);
            if (page is FlyoutPage flyout)
                flyout.Detail?.SendDisappearing();
        }

        /// <summary>Whether the page is the page on top or shown by the containers down from it.</summary>
        bool OnScreen(Page page)
        {
            Element shown = page;
            for (; shown.Parent is Page parent; shown = parent)
                if (parent is IPageContainer<Page> container && container.CurrentPage != shown)
                    return false;
            return shown == Top();
        }

        bool IsVisible(Page page)
        {
            lock (gate)
                return visible.Contains(page);
        }

        /// <summary>Follows the page changes inside a container page that has appeared.</summary>
        void WatchContainer(Page page)
        {
            switch (page)
            {
                case NavigationPage navigation:
                    navigation.Pushed += (sender, e) =>
                    {
                        if (!IsVisible(navigation))
                            return;
                        foreach (Page other in navigation.Pages.Where(p => p != navigation.CurrentPage && IsVisible(p)).ToList())
                            other.SendDisappearing();
                        Appear(navigation.CurrentPage);
                    };
                    // As a renderer's animated pop, a pop ends on a later turn of the main loop, so
                    // a second pop asked for meanwhile waits for it (NavigationPage queues it).
                    ((INavigationPageController)navigation).PopRequested += (sender, e) =>
                    {
                        var ended = new TaskCompletionSource<bool>();
                        Loop.Enqueue(() => ended.SetResult(true));
                        e.Task = ended.Task;
                    };
                    navigation.Popped += (sender, e) => Popped(navigation, e.Page);
                    navigation.PoppedToRoot += (sender, e) =>
                    {
                        foreach (Page popped in ((PoppedToRootEventArgs)e).PoppedPages)
                            Popped(navigation, popped);
                    };
                    break;
                case TabbedPage tabs:
                    tabs.CurrentPageChanged += (sender, e) =>
                    {
                        if (!IsVisible(tabs))
                            return;
                        foreach (Page other in tabs.Children.Where(p => p != tabs.CurrentPage && IsVisible(p)).ToList())
                            other.SendDisappearing();
                        Appear(tabs.CurrentPage);
                    };
                    break;
                case FlyoutPage flyout:
                    flyout.PropertyChanging += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(FlyoutPage.Detail) && IsVisible(flyout))
                            flyout.Detail?.SendDisappearing();
                    };
                    flyout.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(FlyoutPage.Detail) && IsVisible(flyout))
                            Appear(flyout.Detail);
                    };
                    break;
            }
        }

        void Popped(NavigationPage navigation, Page popped)
        {
            if (!IsVisible(navigation))
                return;
            popped.SendDisappearing();
            Appear(navigation.CurrentPage);
        }
    }
}
