// Android IVersion: the installed package's version name and code, and its Google Play page.
using Android.Content;
using AndroidX.Core.Content.PM;
using Talk.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Talk.Droid.VersionAndroid))]
namespace Talk.Droid
{
    /// <summary>
    /// The assembly attribute registers this class as the DependencyService implementation of
    /// IVersion.
    /// </summary>
    public class VersionAndroid : IVersion
    {
        /// <summary>
        /// Queried afresh from PackageManager on every access and never cached; flag 0 requests no
        /// extra package details.
        /// </summary>
        static Android.Content.PM.PackageInfo Info
        {
            get
            {
                var context = Android.App.Application.Context;
                return context.PackageManager.GetPackageInfo(context.PackageName, 0);
            }
        }

        public string GetAppVersion()
        {
            return Info.VersionName;
        }

        public int GetAppIdVersion()
        {
            // The long version code is cast to int, so only its low 32 bits are kept.
            return (int)PackageInfoCompat.GetLongVersionCode(Info);
        }

        public string StoreName()
        {
            return "Google Play";
        }

        public void UpdateApp()
        {
            var context = Android.App.Application.Context;
            // Targets the store details page for this app's own package name.
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + context.PackageName));
            // NewTask is needed because the intent is started from the application context rather
            // than from an activity.
            intent.AddFlags(ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
    }
}
