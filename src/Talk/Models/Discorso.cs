/*
 * Realm-stored talk outline keyed by its number DiId, with computed display strings and a
 * semicolon-separated export row. Each new instance takes its _partition from
 * App.CodCircoscrizione at construction. NumeroOratori asks App.realmDataStore for the speaker
 * count on every read.
 */
using Realms;

namespace Talk.Models
{
    public class Discorso : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        /// <summary>
        /// DiId is also the talk number shown by every computed label below.
        /// </summary>
        [PrimaryKey]
        [MapTo("_id")]
        public int DiId { get; set; }
        public string Tema { get; set; }
        public string Pdf { get; set; }
        // The outline "da stabilire" (Settings.DISCORSO_DA_STABILIRE).
        public bool IsTemp { get; set; }
        public bool IsOscurato { get; set; }

        // Padded for the number badge; NumeroTrim is the bare number.
        public string Numero => " " + DiId.ToString() + " ";
        public string NumeroTrim => DiId.ToString();
        /// <summary>
        /// DiId 12 with Tema "Fede" gives "12 - Fede".
        /// </summary>
        public string NumeroDesc => DiId.ToString() + " - " + Tema;
        public string TitleDescr => "Schema N." + NumeroTrim;

        public string NumeroOratori
        {
            get
            {
                int numero = App.realmDataStore.ContaOratoriDiscorso(this);
                // Zero and negative counts both read as no speaker; 1 gives "1 oratore" and 3
                // gives "3 oratori".
                if (numero <= 0)
                    return "nessun oratore";
                else
                    return numero.ToString() + " orator" + (numero == 1 ? "e" : "i");
            }
        }

        public static string Header()
        {
            return "DiId;Tema;IsTemp;IsOscurato;Pdf";
        }

        /// <summary>
        /// The bools are written in their default string form, True or False, and a null Tema or
        /// Pdf becomes an empty field.
        /// </summary>
        public string ToExport()
        {
            // Field order must match Header().
            return DiId + ";" + Tema + ";" + IsTemp + ";" + IsOscurato + ";" + Pdf;
        }
    }
}
