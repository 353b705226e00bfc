/*
 * Treats two PushPull results as the same when their event ids match ordinally; two null ids count
 * as equal and both hash to 0.
 */
using System.Collections.Generic;

namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// Compares push/pull items by their event id.
    /// </summary>
    public class DeletedApptsComparer : IEqualityComparer<PushPull>
    {
        public bool Equals(PushPull x, PushPull y)
        {
            return string.Equals(x.eventId, y.eventId, StringComparison.Ordinal);
        }

        public int GetHashCode(PushPull obj)
        {
            return obj.eventId == null ? 0 : obj.eventId.GetHashCode();
        }
    }
}
