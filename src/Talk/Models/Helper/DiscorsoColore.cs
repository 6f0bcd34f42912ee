using System;

namespace Talk.Models.Helper
{
    /// <summary>
    /// An outline as the outline choice lists it: when and by whom it was last given here, and how
    /// often the chosen speaker gives it.
    /// </summary>
    public class DiscorsoColore
    {
        public Discorso Discorso { get; set; }
        public string UltimaData { get; set; }
        public DateTime? UltimaDataDT { get; set; }
        public string UltimoOratore { get; set; }
        public int Cantico { get; set; }
        public string ColoreDiscorso { get; set; }
        public string ValutazioneDiscorso { get; set; }

        public bool IsSvolto => UltimaDataDT != null;
    }
}
