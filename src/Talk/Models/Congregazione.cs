/*
 * Realm-stored record keyed by a generated GUID string, with computed text for display and
 * semicolon-separated export. NumeroOratori and Prenotazione query App.realmDataStore on every
 * read, and Coordinate is rebuilt from latitude and longitude, with OnPropertyChanged announcing
 * it when either changes.
 */
using System;

using Realms;

namespace Talk.Models
{
    public class Congregazione : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string CoId { get; set; } = Guid.NewGuid().ToString();
        public string Nome { get; set; }
        public string Giorno { get; set; }
        public string Ora { get; set; }
        public string Indirizzo { get; set; }
        public string Video { get; set; }
        public double? Latitudine { get; set; }
        public double? Longitudine { get; set; }
        public Oratore Coordinatore { get; set; }

        public override string ToString()
        {
            // Fields follow Header() order, leaving out Video and Coordinatore; a null coordinate
            // becomes an empty field.
            return CoId + ";"
                + Nome + ";"
                + Giorno + ";"
                + Ora + ";"
                + Indirizzo + ";"
                + Latitudine.ToString() + ";"
                + Longitudine.ToString();
        }
        public string NumeroOratori
        {
            get
            {
                int numero = App.realmDataStore.ContaOratori(this);
                // A count of zero or less gives the fixed text; 1 gives "1 oratore", 3 gives "3
                // oratori".
                if (numero <= 0)
                    return "nessun oratore";
                else
                    return numero.ToString() + " orator" + (numero == 1 ? "e" : "i");
            }
        }
        public string Prenotazione
        {
            get
            {
                // The message appears only when App.Circoscrizione enables booking and this
                // congregation has none; otherwise the result is empty.
                if (App.Circoscrizione.Prenotazione)
                {
                    if (App.realmDataStore.HaPrenotazione(this) == false)
                        return "questa congregazione non utilizza le prenotazioni";
                }
                return "";
            }
        }
        public static string Header()
        {
            return "CoId;Nome;Giorno;Ora;Indirizzo;Latitudine;Longitudine";
        }

        public string Coordinate
        { get {
                // A null double? prints as empty, so these checks test for a value; commas become
                // dots because ToString follows the current culture, so 45,5 turns into 45.5.
                if (Latitudine.ToString().Length > 0)
                {
                    if (Longitudine.ToString().Length > 0)
                        return Latitudine.ToString().Replace(",", ".") + "," + Longitudine.ToString().Replace(",", ".");
                }
                return "";
            }
        }
        public string ToModel(int i, string split = "")
        {
            // With i = 2 the text starts "Nome.2=" and split is placed right after the name.
            return "Nome." + i.ToString() + "=" + Nome + split + ";Indirizzo." + i.ToString() + "=" + Indirizzo + ";Giorno." + i.ToString() + "=" + Giorno + " " + Ora + ";";
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            try
            {
                base.OnPropertyChanged(propertyName);
                if (propertyName.Equals("Latitudine") || propertyName.Equals("Longitudine"))
                    RaisePropertyChanged("Coordinate");
            }
            catch (Exception)
            {
            }
        }

    }
}
