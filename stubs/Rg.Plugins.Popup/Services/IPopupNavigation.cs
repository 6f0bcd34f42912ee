// Stand-in for Rg.Plugins.Popup's popup navigation contract: the popup stack and its calls, and
// the events a host (stubs/FormsHost) follows to show and print each popup.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;

namespace Rg.Plugins.Popup.Services
{
    public interface IPopupNavigation
    {
        /// <summary>Raised before the page is on the stack and before its Appearing.</summary>
        event EventHandler<PopupNavigationEventArgs> Pushing;

        /// <summary>Raised once the page is on the stack and has had its Appearing.</summary>
        event EventHandler<PopupNavigationEventArgs> Pushed;

        /// <summary>Raised before the page leaves the stack.</summary>
        event EventHandler<PopupNavigationEventArgs> Popping;

        /// <summary>Raised once the page is off the stack and has had its Disappearing.</summary>
        event EventHandler<PopupNavigationEventArgs> Popped;

        /// <summary>The popups shown, the first pushed first, the one on top last.</summary>
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        /// <summary>Closes the popup on top; on an empty stack the task fails with IndexOutOfRangeException.</summary>
        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }

    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }

        public bool IsAnimated { get; }
    }
}
