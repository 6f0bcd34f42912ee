// The host's stand-in: the phone's screen as the user sees it — the page on top (the last popup,
// else the last modal, else the main page, down through the current tab, the top of a navigation
// stack, and both sides of a split page) and the views on it (with a page's title view), which a
// test or the console touches.
using System;
using System.Collections.Generic;
using System.Linq;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace TalkHost
{
    public sealed partial class Host
    {
        /// <summary>The page on top of the screen (call on the main thread, e.g. inside Run).</summary>
        public Page Screen => (Page)PopupNavigation.Instance.PopupStack.LastOrDefault() ?? Top();

        /// <summary>The elements shown on the screen that are of type T and match, in order (call on the main thread).</summary>
        public IEnumerable<T> Find<T>(Func<T, bool> match = null) where T : Element =>
            Shown(Screen).OfType<T>().Where(e => match == null || match(e));

        /// <summary>
        /// The element and, of its children, those the user sees: the current tab and page, both sides
        /// of a split page, a page's title view in the navigation bar.
        /// </summary>
        static IEnumerable<Element> Shown(Element element)
        {
            if (element == null || element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            IEnumerable<Element> children;
            switch (element)
            {
                case TabbedPage tabs:
                    children = new[] { tabs.CurrentPage };
                    break;
                case NavigationPage navigation:
                    children = new[] { navigation.CurrentPage };
                    break;
                case FlyoutPage flyout:
                    children = new[] { flyout.Flyout, flyout.Detail };
                    break;
                case Page page when page.Parent is NavigationPage && NavigationPage.GetTitleView(page) != null:
                    // The navigation bar shows the page's title view above its content.
                    children = new Element[] { NavigationPage.GetTitleView(page) }.Concat(page.LogicalChildren);
                    break;
                default:
                    children = element.LogicalChildren;
                    break;
            }
            foreach (Element child in children.ToList())
                foreach (Element shown in Shown(child))
                    yield return shown;
        }
    }
}
