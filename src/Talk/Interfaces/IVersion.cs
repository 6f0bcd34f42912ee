namespace Talk.Interfaces
{
    /// <summary>
    /// The installed app's version and its store, given by the platform head.
    /// </summary>
    public interface IVersion
    {
        string GetAppVersion();

        int GetAppIdVersion();

        string StoreName();

        void UpdateApp();
    }
}
