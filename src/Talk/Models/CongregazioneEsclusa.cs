/*
 * Realm-stored pairing of an Oratore with a Congregazione under a generated GUID Id; equality and
 * hashing ignore Id and depend only on the linked pair.
 */
using Realms;
using System;

namespace Talk.Models
{
    public class CongregazioneEsclusa : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public Oratore Oratore { get; set; }
        public Congregazione Congregazione { get; set; }


        public override bool Equals(object obj)
        {
            CongregazioneEsclusa altra = obj as CongregazioneEsclusa;
            if (altra == null)
                return false;
            return this.Oratore.Equals(altra.Oratore) && this.Congregazione.Equals(altra.Congregazione);
        }

        public override int GetHashCode()
        {
            // Both links must be set, since a null Oratore or Congregazione throws here; the hash
            // joins OrId and CoId strings.
            return (this.Oratore.OrId + this.Congregazione.CoId).GetHashCode();
        }

    }
}
