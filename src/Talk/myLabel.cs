/*
 * Label subclass that adds nothing beyond the base Label setup.
 */
using Xamarin.Forms;

namespace TALK
{
    public class myLabel : Label {

        public myLabel()
        {
            
        }
    }
}
