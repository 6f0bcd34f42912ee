// Stand-in for SegmentedControl.FormsPlugin's SegmentedControlOption: one segment and its text.
using Xamarin.Forms;

namespace SegmentedControl.FormsPlugin.Abstractions
{
    public class SegmentedControlOption : View
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(SegmentedControlOption), null);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }
}
