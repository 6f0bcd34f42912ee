namespace Talk.Interfaces
{
    /// <summary>
    /// Receives the progress (0-100) of a data load; RealmDataStore reports through it.
    /// </summary>
    public interface IProgressReporter
    {
        void SendProgress(int percent);
    }
}
