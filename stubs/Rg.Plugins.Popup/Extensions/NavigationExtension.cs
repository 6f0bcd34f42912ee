// Stand-in for Rg.Plugins.Popup.Extensions: the Talk views import this namespace but call none of
// its members, so the namespace holds just its type.
namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
    }
}
