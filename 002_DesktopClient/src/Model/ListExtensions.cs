/*
 * Makes a list hold the same distinct values as a source, editing it in place and appending new
 * values at its end.
 */
using System.Collections.Generic;
using System.Linq;

namespace DesktopClient.Model
{
    public static class ListExtensions
    {
        public static void Sync<T>(this IList<T> target, IEnumerable<T> source)
        {
            var set = new HashSet<T>(target);
            var cmp = new HashSet<T>(source);

            var add = cmp.Except(set);
            var rem = set.Except(cmp);

            // Removals run first, and each removes one occurrence, so duplicates in target may
            // remain.
            foreach (var item in rem)
                target.Remove(item);

            foreach (var item in add)
                target.Add(item);
        }
    }
}
