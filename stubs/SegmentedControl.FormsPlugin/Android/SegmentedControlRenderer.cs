// Stand-in for SegmentedControl.FormsPlugin's Android renderer entry point, which MainActivity
// calls: no platform draws the control here, so there is nothing to register.
namespace SegmentedControl.FormsPlugin.Android
{
    public class SegmentedControlRenderer
    {
        public static void Init()
        {
        }
    }
}
