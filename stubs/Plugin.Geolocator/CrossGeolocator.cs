// Stand-in for Xam.Plugin.Geolocator 3.0.x, which no registry here serves: the device's position is
// the setting TALK_POSITION="latitude,longitude" (invariant culture, e.g. "48.85,2.35"), read at each
// call; without it the fix fails as on a device with no GPS. Only the members the TALK chat calls.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new SettingGeolocator();
    }

    class SettingGeolocator : IGeolocator
    {
        public double DesiredAccuracy { get; set; } = 100;

        public Task<Position> GetPositionAsync(int timeoutMilliseconds = -1)
        {
            var parts = (Environment.GetEnvironmentVariable("TALK_POSITION") ?? "").Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                return Task.FromException<Position>(new TaskCanceledException("No position: TALK_POSITION is not set."));
            return Task.FromResult(new Position { Latitude = latitude, Longitude = longitude });
        }
    }
}
