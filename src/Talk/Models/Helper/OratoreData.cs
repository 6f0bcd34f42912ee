using System;

using Xamarin.Forms;

namespace Talk.Models.Helper
{
    /// <summary>
    /// A speaker as the speaker choice lists them: the last talks and whether the speaker can go.
    /// </summary>
    public class OratoreData
    {
        public Oratore Oratore { get; set; }
        public Color Color { get; set; }
        // The last talk out: date, outline, congregation name, and the speaker's interval in months.
        public DateTime? DataUltimoDiscorso { get; set; }
        public Discorso Discorso { get; set; }
        public string CongregazioneEsterna { get; set; }
        public int MesiEsterni { get; set; }
        // The last talk in the arriving congregation.
        public Congregazione Congregazione { get; set; }
        public DateTime? DataUltimoDiscorsoInterno { get; set; }
        public Discorso DiscorsoInterno { get; set; }
        public int ValutazioneInterna { get; set; }
        public string Note { get; set; }
        public bool Indisponibile { get; set; }
        // Unavailable without the choice to go on anyway.
        public bool IndisponibileSecco { get; set; }
        public string Motivazione { get; set; }
        public string ColoreDiscorso { get; set; }
        public string ValutazioneDiscorso { get; set; }

        public string DataNumero => DataUltimoDiscorso == null ? "" : DataUltimoDiscorso.Value.ToShortDateString() + (Discorso != null ? " N." + Discorso.NumeroTrim : "");

        public string DataNumeroInterno => DataUltimoDiscorsoInterno == null ? "" : DataUltimoDiscorsoInterno.Value.ToShortDateString() + (DiscorsoInterno != null ? " N." + DiscorsoInterno.NumeroTrim : "");

        public bool IsNote => !string.IsNullOrEmpty(Note);
    }
}
