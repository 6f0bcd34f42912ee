namespace Talk.Models.Helper
{
    /// <summary>
    /// A congregation with a switch: preferred, or excluded.
    /// </summary>
    public class PreferenzaCongregazione
    {
        public Congregazione Congregazione { get; set; }
        public bool Preferita { get; set; }
    }
}
