using System;

using Realms;
using Talk.Utils;

namespace Talk.Models
{
    /// <summary>
    /// An outline a speaker gives.
    /// </summary>
    public class OratoreDiscorso : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public Oratore Oratore { get; set; }
        public Discorso Discorso { get; set; }
        public string Nominativo { get; set; }
        // The outline's DiId, for ordering.
        public int Numero { get; set; }
        public int Cantico { get; set; }

        /// <summary>
        /// How many times the speaker gives this outline from MESI_VALUTAZIONE_INDIETRO months ago
        /// to MESI_VALUTAZIONE_AVANTI months ahead.
        /// </summary>
        public string ValutazioneDiscorso => App.realmDataStore.ValutazioneDiscorso(Oratore, Discorso).ToString();

        /// <summary>
        /// The frequency's colour: up to 1 time low (giallo), 2 or 3 medium (arancio), 4 or more
        /// high (rosso).
        /// </summary>
        public string Colore
        {
            get
            {
                int valutazione = App.realmDataStore.ValutazioneDiscorso(Oratore, Discorso);
                if (valutazione <= 1)
                    return Settings.COLORE_GIALLO;
                else if (valutazione <= 3)
                    return Settings.COLORE_ARANCIO;
                else
                    return Settings.COLORE_ROSSO;
            }
        }

        public string NumeroCantico => Cantico == 0 ? "" : "Cantico " + Cantico;

        public string NumeroDesc => Numero.ToString() + " - " + Discorso?.Tema;
    }
}
