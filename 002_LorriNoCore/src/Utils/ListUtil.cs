/*
 * Copies a non-generic sequence into a new List<T>, casting each item; an item of the wrong type
 * throws InvalidCastException.
 */
using System.Collections;
using System.Collections.Generic;

namespace LorriNo.Core.Utils
{
    public class ListUtil
    {
        public static List<T> ToTypedList<T>(IEnumerable original)
        {
            List<T> res = new List<T>();
            foreach (T item in original)
                res.Add(item);
            return res;
        }
    }
}
