/*
 * Appends each source item, converted by translate, to the end of an existing target list, in
 * source order.
 */
using System;
using System.Collections.Generic;

namespace MultiTimer.Sync
{
    internal class SyncUtils
    {
        public static void TranslateAndAdd<TSource, TTarget>(IList<TTarget> target, IEnumerable<TSource> source,
            Converter<TSource, TTarget> translate)
        {
            foreach (TSource item in source)
                target.Add(translate(item));
        }
    }
}
