using System;

using Realms;

namespace Talk.Models
{
    /// <summary>
    /// A congregation that does not use bookings.
    /// </summary>
    public class PrenotazioneEsclusa : RealmObject
    {
        [Required]
        [MapTo("_partition")]
        public string _partition { get; set; } = App.CodCircoscrizione;

        [PrimaryKey]
        [MapTo("_id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public Congregazione Congregazione { get; set; }

        /// <summary>
        /// Equality compares the congregation, not Id, so a new record finds the stored one.
        /// </summary>
        public override bool Equals(object obj)
        {
            PrenotazioneEsclusa altra = obj as PrenotazioneEsclusa;
            if (altra == null)
                return false;
            return Equals(this.Congregazione, altra.Congregazione);
        }

        public override int GetHashCode()
        {
            return this.Congregazione?.CoId?.GetHashCode() ?? 0;
        }
    }
}
