// Android IMapService: whether the Google Maps app is installed (the manifest's <queries> makes it visible).
using Talk.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Talk.Droid.MapServiceAndroid))]
namespace Talk.Droid
{
    public class MapServiceAndroid : IMapService
    {
        public bool HasGoogleMapAvailable()
        {
            return Android.App.Application.Context.PackageManager.GetLaunchIntentForPackage("com.google.android.apps.maps") != null;
        }
    }
}
