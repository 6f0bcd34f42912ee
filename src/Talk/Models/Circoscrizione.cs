/*
 * Realm-stored object keyed by Codice, which is mapped to the _id field; each new instance takes
 * its required _partition from App.CodCircoscrizione when it is constructed.
 */
using Realms;
using Talk.Utils;

namespace Talk.Models
{
    public class Circoscrizione : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string Codice { get; set; }
        public string Nome { get; set; }
        public string Privacy { get; set; }
        /// <summary>
        /// Unset flags start false and counts at zero, except GiorniScadenzaPrenotazione, which
        /// starts at 7.
        /// </summary>
        public bool Prenotazione { get; set; } = false;
        public bool Rotazione { get; set; } = false;
        public int RotazioneNumeroMinimo { get; set; } = 0;
        public int GiorniScadenzaPrenotazione { get; set; } = 7;
        public string Sorvegliante { get; set; }
        public int VesioneMinima { get; set; } = 0;
        public bool PrenotazioneObbligatoria { get; set; } = false;
        public string Lingua { get; set; }
    }
}
