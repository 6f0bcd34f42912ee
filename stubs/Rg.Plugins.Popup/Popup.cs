// Stand-in for Rg.Plugins.Popup's platform entry point that the console's back calls, as the
// Android head (MainActivity) does: the back button handed to the popup on top.
using System;
using Rg.Plugins.Popup.Services;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>
        /// With a popup shown, the back button goes to it: unless the popup keeps it
        /// (OnBackButtonPressed returns true) the popup is closed, and true is returned. With no
        /// popup, backPressedHandler (the activity's own back) runs and false is returned.
        /// </summary>
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            var popups = PopupNavigation.Instance.PopupStack;
            if (popups.Count > 0)
            {
                var top = popups[popups.Count - 1];
                if (!top.SendBackButtonPressed())
                    PopupNavigation.Instance.RemovePageAsync(top);
                return true;
            }
            backPressedHandler?.Invoke();
            return false;
        }
    }
}
