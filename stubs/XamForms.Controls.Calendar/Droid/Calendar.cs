// Stand-in for XamForms.Controls.Calendar's Android entry point, which MainActivity calls: the
// control draws itself from Forms views, so there is nothing to set up.
namespace XamForms.Controls.Droid
{
    public static class Calendar
    {
        public static void Init()
        {
        }
    }
}
