/*
 * Copies any non-generic sequence into a List<T>; the foreach casts each item, so an item of
 * another type throws InvalidCastException.
 */
using System.Collections.Generic;

namespace MultiTimer.Utils
{
    public class ListUtil
    {
        public static List<T> ToTypedList<T>(System.Collections.IEnumerable original)
        {
            List<T> retVal = new List<T>();
            
            foreach(T item in original)
            {
                retVal.Add(item);
            }

            return retVal;
        }
    }
}
