/*
 * Realm-stored object keyed by Codice as _id, whose required _partition defaults to
 * Settings.PUBLIC_PARTITION instead of App.CodCircoscrizione.
 */
using Realms;
using Talk.Utils;

namespace Talk.Models
{
    public class CircoscrizioneConfig : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = Settings.PUBLIC_PARTITION;

        [PrimaryKey]
        [MapTo("_id")]
        public string Codice { get; set; }
        public string Nome { get; set; }
    }
}
