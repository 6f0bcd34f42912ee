/*
 * Keeps the chat profile strings and a last-known latitude and longitude in the platform key-value
 * settings store through Plugin.Settings. Each property reads and writes under a key equal to its
 * own name via nameof, so renaming a property changes its key and leaves the earlier saved value
 * unread. When nothing has been saved, strings read as an empty string and coordinates read as
 * 0.0. Every access goes straight to the store, so a value set anywhere is seen by the next read.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace TALK.Helpers
{
    // The chat's saved profile and last position, kept through Plugin.Settings.
    public static class Settings
    {
        /// <summary>
        /// Fetched from CrossSettings.Current on each use instead of being held in a field.
        /// </summary>
        static ISettings AppSettings => CrossSettings.Current;

        public static string pseudo
        {
            get => AppSettings.GetValueOrDefault(nameof(pseudo), string.Empty);
            // Writing replaces any earlier value stored under the same key.
            set => AppSettings.AddOrUpdateValue(nameof(pseudo), value);
        }

        public static string age
        {
            get => AppSettings.GetValueOrDefault(nameof(age), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(age), value);
        }

        public static string secure
        {
            get => AppSettings.GetValueOrDefault(nameof(secure), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(secure), value);
        }

        public static string id
        {
            get => AppSettings.GetValueOrDefault(nameof(id), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(id), value);
        }

        public static string country
        {
            get => AppSettings.GetValueOrDefault(nameof(country), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(country), value);
        }

        public static string desc
        {
            get => AppSettings.GetValueOrDefault(nameof(desc), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(desc), value);
        }

        public static string picture
        {
            get => AppSettings.GetValueOrDefault(nameof(picture), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(picture), value);
        }

        public static string sex
        {
            get => AppSettings.GetValueOrDefault(nameof(sex), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(sex), value);
        }

        /// <summary>
        /// An unset value reads as 0.0, which is also a real position on the equator, so the
        /// default can't be told apart from a stored zero.
        /// </summary>
        public static double Latitude
        {
            get => AppSettings.GetValueOrDefault(nameof(Latitude), 0.0);
            set => AppSettings.AddOrUpdateValue(nameof(Latitude), value);
        }

        public static double Longitude
        {
            get => AppSettings.GetValueOrDefault(nameof(Longitude), 0.0);
            set => AppSettings.AddOrUpdateValue(nameof(Longitude), value);
        }
    }
}
