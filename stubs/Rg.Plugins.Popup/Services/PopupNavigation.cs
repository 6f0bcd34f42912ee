// Stand-in for Rg.Plugins.Popup's PopupNavigation: one popup stack for the app. Push sends the
// page's Appearing, a pop its Disappearing; no platform draws the pages here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupStackNavigation();
    }

    internal class PopupStackNavigation : IPopupNavigation
    {
        private readonly List<PopupPage> stack = new List<PopupPage>();

        public event EventHandler<PopupNavigationEventArgs> Pushing;
        public event EventHandler<PopupNavigationEventArgs> Pushed;
        public event EventHandler<PopupNavigationEventArgs> Popping;
        public event EventHandler<PopupNavigationEventArgs> Popped;

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (stack)
                {
                    return stack.ToArray();
                }
            }
        }

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                return Task.FromException(new ArgumentNullException(nameof(page)));

            var args = new PopupNavigationEventArgs(page, animate);
            Pushing?.Invoke(this, args);
            lock (stack)
            {
                stack.Add(page);
            }
            page.SendAppearing();
            Pushed?.Invoke(this, args);
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage top;
            lock (stack)
            {
                if (stack.Count == 0)
                    return Task.FromException(new IndexOutOfRangeException("There is no page in PopupStack"));
                top = stack[stack.Count - 1];
            }
            // As the animated pop on a phone, the popup closes on a later turn of the main loop.
            var popped = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(() =>
            {
                Remove(top, animate);
                popped.SetResult(true);
            });
            return popped.Task;
        }

        public Task PopAllAsync(bool animate = true)
        {
            while (true)
            {
                PopupPage top;
                lock (stack)
                {
                    if (stack.Count == 0)
                        return Task.CompletedTask;
                    top = stack[stack.Count - 1];
                }
                Remove(top, animate);
            }
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            lock (stack)
            {
                if (!stack.Contains(page))
                    return Task.FromException(new InvalidOperationException("The page is not in PopupStack"));
            }
            Remove(page, animate);
            return Task.CompletedTask;
        }

        private void Remove(PopupPage page, bool animate)
        {
            var args = new PopupNavigationEventArgs(page, animate);
            Popping?.Invoke(this, args);
            lock (stack)
            {
                stack.Remove(page);
            }
            page.SendDisappearing();
            Popped?.Invoke(this, args);
        }
    }
}
