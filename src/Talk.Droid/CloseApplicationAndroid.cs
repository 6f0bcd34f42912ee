// Android ICloseApplication: ends the app's process.
using Talk.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Talk.Droid.CloseApplicationAndroid))]
namespace Talk.Droid
{
    /// <summary>
    /// Registered with the Xamarin.Forms DependencyService by the assembly attribute above, so
    /// shared code can resolve ICloseApplication to it.
    /// </summary>
    public class CloseApplicationAndroid : ICloseApplication
    {
        public void closeApplication()
        {
            // Kills the process by its own pid directly instead of finishing activities.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }
    }
}
