using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine.Helper;

public static class EnumerableExtension
{
    /// <summary>
    /// Returns the first item with the largest key, or default(T) when the source is empty; ties
    /// keep the earliest item.
    /// </summary>
    public static T MaxOrDefault<T>(this IEnumerable<T> source, Func<T, long> selector)
    {
        long num = 0L;
        // The first-item flag lets a negative key win over the initial zero.
        bool flag = true;
        T val = default(T);
        foreach (T item in source)
        {
            long num2 = selector(item);
            if (flag || num2 > num)
            {
                num = num2;
                val = item;
                flag = false;
            }
        }

        return val;
    }

    /// <summary>
    /// Mirror of MaxOrDefault: the first item with the smallest key, or default(T) when empty.
    /// </summary>
    public static T MinOrDefault<T>(this IEnumerable<T> source, Func<T, long> selector)
    {
        long num = 0L;
        bool flag = true;
        T val = default(T);
        foreach (T item in source)
        {
            long num2 = selector(item);
            if (flag || num2 < num)
            {
                num = num2;
                val = item;
                flag = false;
            }
        }

        return val;
    }
}
