// Stand-in for Xamarin.Essentials' Launcher: no other app opens here, so what would be opened is
// printed on the console, one line each.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(OpenFileRequest request)
        {
            Console.WriteLine("[Launcher] open file " + request.File.FullPath);
            return Task.CompletedTask;
        }

        /// <summary>A malformed address throws UriFormatException, as no app could open it.</summary>
        public static Task<bool> TryOpenAsync(string uri)
        {
            Console.WriteLine("[Launcher] open " + new Uri(uri));
            return Task.FromResult(true);
        }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public class ReadOnlyFile
    {
        public ReadOnlyFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }
}
