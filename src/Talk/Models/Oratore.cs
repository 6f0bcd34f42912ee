using System;

using Realms;

namespace Talk.Models
{
    public class Oratore : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string OrId { get; set; } = Guid.NewGuid().ToString();
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public Congregazione Congregazione { get; set; }
        public string Telefono { get; set; }
        public string Mail { get; set; }
        // Login code: the user types "<Codice>-<district>" (UserName).
        public int Codice { get; set; }
        public string Password { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsCoordinatore { get; set; }
        public bool IsAssistente { get; set; }
        public bool IsAnziano { get; set; }
        public bool IsSM { get; set; }
        public bool IsInterno { get; set; }
        public bool IsRiserva { get; set; }
        public bool IsEliminato { get; set; }
        public bool PrivacyOk { get; set; }
        public int MesiEsterni { get; set; }
        public DateTimeOffset? DataMinIndisponibilita { get; set; }
        public DateTimeOffset? DataMaxIndisponibilita { get; set; }
        public DateTimeOffset? DataUltimoLogin { get; set; }

        public string Nominativo => Nome + " " + Cognome;

        /// <summary>
        /// The login code, "&lt;Codice&gt;-&lt;district&gt;", as the login splits it and
        /// RealmDataStore.CercaOratoreHash matches Codice.
        /// </summary>
        public string UserName => Codice.ToString() + "-" + App.CodCircoscrizione;

        /// <summary>
        /// The code of the earlier login, made from OrId as RealmDataStore.CercaOratoreHashOld
        /// matches it.
        /// </summary>
        public string UserNameOld => Math.Abs(OrId.GetHashCode()).ToString() + "-" + App.CodCircoscrizione;

        /// <summary>
        /// The password the login checks: the one set with CambiaPassword, or, while none is set,
        /// the default password the app uses when none is saved.
        /// </summary>
        public string StrongPassword => string.IsNullOrEmpty(Password) ? "<DEFAULT_PASSWORD>" : Password;

        public string NumeroDiscorsi
        {
            get
            {
                int numero = App.realmDataStore.ContaDiscorsi(this);
                if (numero <= 0)
                    return "nessun discorso";
                else
                    return numero.ToString() + " discors" + (numero == 1 ? "o" : "i");
            }
        }

        // The stored dates come back in UTC; the pickers show them as local dates.
        public DateTimeOffset? DataMinIndisponibilitaTO => DataMinIndisponibilita?.ToLocalTime();
        public DateTimeOffset? DataMaxIndisponibilitaTO => DataMaxIndisponibilita?.ToLocalTime();

        public string ToModel(int dIndex, int orIndex)
        {
            // With dIndex 1 and orIndex 0 this gives
            // "Oratore.1.0=<Nominativo>;Telefono.1.0=<Telefono>;Mail.1.0=<Mail>;".
            string suffisso = dIndex.ToString() + "." + orIndex.ToString();
            return "Oratore." + suffisso + "=" + Nominativo + ";Telefono." + suffisso + "=" + Telefono + ";Mail." + suffisso + "=" + Mail + ";";
        }
    }
}
