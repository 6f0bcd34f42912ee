using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;
using XLabs.Ioc;
using XLabs.Platform.Services;

namespace TALK
{
	public partial class privateConv2
	{
	}
}
