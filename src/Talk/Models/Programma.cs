using System;
using System.Globalization;

using Realms;

namespace Talk.Models
{
    public class Programma : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public DateTimeOffset Data { get; set; }
        // The congregation the talk is given in, and the speaker's own one when it is another.
        public Congregazione Congregazione { get; set; }
        public Congregazione CongregazioneEsterna { get; set; }
        public Oratore Oratore { get; set; }
        public Discorso Discorso { get; set; }
        public bool IsStandard { get; set; }
        public bool IsExtra { get; set; }
        public bool IsVisita { get; set; }
        public bool IsCongresso { get; set; }
        public bool IsSpeciale { get; set; }
        public bool IsProvvisorio { get; set; }
        public bool IsNotify { get; set; }
        public bool IsCalendar { get; set; }
        public DateTimeOffset? DataConferma { get; set; }
        public string TeamVisita { get; set; }
        public int Cantico { get; set; }
        // Free-text congregation and speaker of an extra appointment.
        public string CongregazioneExtra { get; set; }
        public string OratoreExtra { get; set; }
        public int Valutazione { get; set; }
        public string Note { get; set; }

        // The stored date comes back in UTC; like the rest of the app, two hours bring it to the
        // local day.
        public string DataDiscorso => Data.DateTime.AddHours(2).ToShortDateString();

        // The date in the notifications' "data" field, read back with ParseExact("yyyyMMdd").
        public string DataDiscorsoSQL => Data.DateTime.AddHours(2).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // No song (0) gives "".
        public string NumeroCantico => Cantico == 0 ? "" : Cantico.ToString();

        public string TemaVisitaOut => (TeamVisita ?? "") + (Cantico == 0 ? "" : " (Cantico " + Cantico + ")");

        public override string ToString()
        {
            return DataDiscorso + ";"
                + (Congregazione != null ? Congregazione.Nome : CongregazioneExtra) + ";"
                + (Oratore != null ? Oratore.Nominativo : OratoreExtra) + ";"
                + Discorso?.NumeroTrim;
        }
    }
}
