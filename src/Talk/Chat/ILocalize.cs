using System.Globalization;

namespace TALK
{
    // The device's language and region, from the platform through DependencyService.
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
    }
}
