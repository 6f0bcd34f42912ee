// Stand-in for Xamarin.Essentials' Clipboard: the text set is kept in memory and read back with
// GetTextAsync.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        private static string text;

        public static Task SetTextAsync(string value)
        {
            text = value;
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync()
        {
            return Task.FromResult(text);
        }
    }
}
