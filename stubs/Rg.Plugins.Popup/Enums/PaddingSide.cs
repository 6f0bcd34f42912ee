// Stand-in for Rg.Plugins.Popup.Enums: OratoreView imports this namespace but uses none of its
// values, so the namespace holds just its type.
namespace Rg.Plugins.Popup.Enums
{
    public enum PaddingSide
    {
    }
}
