// The launcher of the Android head: MainActivity is not the launcher (MainLauncher = false), so this
// activity starts it and closes.
using Android.App;
using Android.OS;

namespace Talk.Droid
{
    [Activity(Label = "Talk", Icon = "@drawable/icon_app", Theme = "@style/MainTheme", MainLauncher = true, NoHistory = true, Exported = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StartActivity(typeof(MainActivity));
            Finish();
        }
    }
}
