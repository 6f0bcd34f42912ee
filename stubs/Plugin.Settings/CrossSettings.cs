// Stand-in for Xam.Plugins.Settings, which no registry here serves: the app's key/value settings,
// kept in the file Plugin.Settings.txt of the data folder (TALK_DATA, else LocalApplicationData/Talk),
// one "key<TAB>value" line each, the value escaped. Only the members the TALK chat calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        /// <summary>
        /// This is always a file-backed instance created with the class. The plugin instead creates
        /// Current lazily from the platform implementation and throws when none is referenced.
        /// </summary>
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        readonly object gate = new object();

        static string FilePath
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TALK_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talk");
                return Path.Combine(folder, "Plugin.Settings.txt");
            }
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
        }

        public double GetValueOrDefault(string key, double defaultValue)
        {
            var value = GetValueOrDefault(key, (string)null);
            return value == null ? defaultValue : double.Parse(value, CultureInfo.InvariantCulture);
        }

        public bool AddOrUpdateValue(string key, string value)
        {
            lock (gate)
            {
                var path = FilePath;
                var values = Load();
                if (value == null) values.Remove(key); else values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, values.Select(p => p.Key + "\t" + Uri.EscapeDataString(p.Value)));
                return true;
            }
        }

        public bool AddOrUpdateValue(string key, double value)
        {
            return AddOrUpdateValue(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            var path = FilePath;
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) values[line.Substring(0, tab)] = Uri.UnescapeDataString(line.Substring(tab + 1));
                }
            return values;
        }
    }
}
