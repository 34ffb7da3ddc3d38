/*
 * Sequence helpers: Filter yields the items that pass the predicate lazily, testing them again on
 * each enumeration, and ToList copies a sequence into a new List.
 */
using System;
using System.Collections.Generic;

namespace MultiTimer.Sync
{
    public class SyncExtentions
    {
        public static IEnumerable<T> Filter<T>(IEnumerable<T> source, Predicate<T> condition)
        {
            foreach (T i in source)
            {
                if (condition(i))
                    yield return i;
            }
        }

        public static IList<T> ToList<T>(IEnumerable<T> src)
        {
            return new List<T>(src);
        }
    }
}
