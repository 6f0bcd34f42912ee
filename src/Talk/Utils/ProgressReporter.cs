using Talk.Interfaces;
using Xamarin.Forms;

namespace Talk.Utils
{
    /// <summary>
    /// Sends each progress step as the "Progress" message that DownloadView shows.
    /// </summary>
    public class ProgressReporter : IProgressReporter
    {
        public void SendProgress(int percent)
        {
            Device.BeginInvokeOnMainThread(() => MessagingCenter.Send<string, int>("PROGRESS", "Progress", percent));
        }
    }
}
