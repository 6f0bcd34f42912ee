namespace Talk.Interfaces
{
    /// <summary>
    /// Tells whether Google Maps is installed; given by the platform head.
    /// </summary>
    public interface IMapService
    {
        bool HasGoogleMapAvailable();
    }
}
