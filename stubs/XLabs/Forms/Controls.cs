// Stand-in for XLabs.Forms, which no registry here serves (and whose renderers predate
// Xamarin.Forms 5): the controls the TALK chat's pages use, with the members they use.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class CheckBox : View
    {
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(
            nameof(Checked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
                ((CheckBox)bindable).CheckedChanged?.Invoke(bindable, new EventArgs<bool>((bool)newValue)));

        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        public event System.EventHandler<EventArgs<bool>> CheckedChanged;
    }

    // A Button that on a phone shows an image; here it is the Button itself.
    public class ImageButton : Button
    {
    }
}
