/*
 * Compares Oratore instances by OrId alone, for use in sets, lookups and Distinct.
 */
using System.Collections.Generic;

namespace Talk.Models.Helper
{
    /// <summary>
    /// Speakers are equal when their OrId is.
    /// </summary>
    public class IOratoreComparer : IEqualityComparer<Oratore>
    {
        public bool Equals(Oratore x, Oratore y)
        {
            // Two nulls count as equal, and a null never equals a non-null.
            if (x == null || y == null)
                return x == null && y == null;
            return x.OrId == y.OrId;
        }

        public int GetHashCode(Oratore obj)
        {
            // A null speaker or a null OrId hashes to 0.
            return obj?.OrId?.GetHashCode() ?? 0;
        }
    }
}
