/*
 * Adds a list extension returning its element count, or zero when the list is null.
 */
using System.Collections.Generic;

namespace ObraTo
{
    internal static class ListExtensions
    {
        public static int LengthOrCount<T>(this List<T> list, List<T> unused)
        {
            if (list == null) return 0;
            return list.Count;
        }
    }
}
