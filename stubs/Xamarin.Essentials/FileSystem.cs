// Stand-in for Xamarin.Essentials' FileSystem: the app's cache folder is the folder "cache" in the
// data folder (TALK_DATA, or LocalApplicationData/Talk), created on demand.
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string CacheDirectory
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TALK_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talk");
                var cache = Path.Combine(folder, "cache");
                Directory.CreateDirectory(cache);
                return cache;
            }
        }
    }
}
