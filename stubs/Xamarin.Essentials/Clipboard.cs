// Stand-in for Xamarin.Essentials' Clipboard: the text set is kept in memory and read back with
// GetTextAsync; each copy is printed on the console, on one line.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        private static string text;

        public static Task SetTextAsync(string value)
        {
            text = value;
            Console.WriteLine("clipboard: " + value?.Replace("\n", "\\n"));
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync()
        {
            return Task.FromResult(text);
        }
    }
}
