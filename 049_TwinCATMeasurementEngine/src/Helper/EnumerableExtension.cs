/*
 * Picks the item with the largest or smallest long key from a sequence. An empty sequence returns
 * default(T) instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine.Helper;

public static class EnumerableExtension
{
    public static T MaxOrDefault<T>(this IEnumerable<T> source, Func<T, long> selector)
    {
        long bestKey = 0L;
        bool isFirst = true;
        T best = default(T);
        foreach (T item in source)
        {
            long key = selector(item);
            // isFirst makes the first item the starting best whatever its key, so all-negative
            // keys still work. Because the comparison is strict, ties keep the earliest item: keys
            // 3, 5, 5 return the first item with 5.
            if (isFirst || key > bestKey)
            {
                bestKey = key;
                best = item;
                isFirst = false;
            }
        }

        return best;
    }

    public static T MinOrDefault<T>(this IEnumerable<T> source, Func<T, long> selector)
    {
        long bestKey = 0L;
        bool isFirst = true;
        T best = default(T);
        foreach (T item in source)
        {
            long key = selector(item);
            // The same scheme picks the minimum: keys 4, 2, 2 return the first item with key 2.
            if (isFirst || key < bestKey)
            {
                bestKey = key;
                best = item;
                isFirst = false;
            }
        }

        return best;
    }
}
