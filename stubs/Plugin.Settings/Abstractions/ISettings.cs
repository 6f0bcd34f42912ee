// Stand-in for Xam.Plugins.Settings' Plugin.Settings.Abstractions (see CrossSettings.cs).
namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Only string and double overloads and no Remove, unlike the plugin's ISettings.
    /// </summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        double GetValueOrDefault(string key, double defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, double value);
    }
}
