// Stand-in for Xam.Plugin.Geolocator's Plugin.Geolocator.Abstractions (see CrossGeolocator.cs).
using System.Threading.Tasks;

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        Task<Position> GetPositionAsync(int timeoutMilliseconds = -1);
    }

    /// <summary>
    /// Unlike the plugin's Position, this one carries only latitude and longitude, with no
    /// timestamp, altitude or accuracy.
    /// </summary>
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
