/*
 * Empty ContentView subclass that adds no content or behavior of its own.
 */
using Xamarin.Forms;

namespace TALK
{
    public class AdMobView : ContentView
    {
        public AdMobView()
        {
        }
    }
}
