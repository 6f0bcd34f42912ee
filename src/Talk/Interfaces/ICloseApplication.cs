namespace Talk.Interfaces
{
    /// <summary>
    /// Closes the app; given by the platform head.
    /// </summary>
    public interface ICloseApplication
    {
        void closeApplication();
    }
}
