/*
 * Shows a non-dismissable progress popup whose bar follows "Progress" messages carrying a 0–100
 * value, and whose cancel button broadcasts "CancelDownload"; the subscription ends when the popup
 * disappears.
 */
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;

namespace Talk.Views
{
    public partial class DownloadView : PopupPage
    {
        public string Msg { get; set; }
        public bool IsCancelVisible { get; set; }

        /// <summary>
        /// The properties are plain auto-properties, so they must be set before BindingContext is
        /// assigned for the bindings to read them.
        /// </summary>
        public DownloadView(string msg = "Sincronizzazione...", bool isCancelVisible = true)
        {
            Msg = msg;
            IsCancelVisible = isCancelVisible;
            InitializeComponent();
            BindingContext = this;
            MessagingCenter.Subscribe<string, int>(this, "Progress", async (item, perc) =>
            {
                // A value of 45 becomes 0.45, animated over 100 ms.
                var percent = perc / 100.0;
                await ProgressBar.ProgressTo(percent, 100, Easing.Linear);
            });
        }

        protected override void OnDisappearing()
        {
            // A closed popup is never shown again, so its progress subscription ends here.
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<string, int>(this, "Progress");
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press.
            return true;
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            // Listeners must subscribe with sender type string.
            MessagingCenter.Send<string>("MESSAGE", "CancelDownload");
        }
    }
}
