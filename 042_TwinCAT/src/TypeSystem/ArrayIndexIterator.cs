/*
 * Enumerates every index tuple of an array of any rank and any lower bounds, counting like an
 * odometer. The constructor copies each dimension's lower bound and length. The enumerator then
 * steps the last dimension first and carries into the earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Enumerates all index tuples of an array (last dimension fastest, lower bounds respected).
    /// </summary>
    public class ArrayIndexIterator : IEnumerable<int[]>
    {
        private readonly int[] _lowerBounds;
        private readonly int[] _lengths;

        public ArrayIndexIterator(Array array)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            _lowerBounds = new int[array.Rank];
            _lengths = new int[array.Rank];
            for (int i = 0; i < array.Rank; i++)
            {
                _lowerBounds[i] = array.GetLowerBound(i);
                _lengths[i] = array.GetLength(i);
            }
        }

        public IEnumerator<int[]> GetEnumerator()
        {
            // A dimension of length zero means the array has no elements, so nothing is yielded;
            // without this check one tuple of lower bounds would still come out.
            foreach (var length in _lengths)
            {
                if (length == 0)
                {
                    yield break;
                }
            }
            var current = (int[])_lowerBounds.Clone();
            while (true)
            {
                // A copy is yielded because current keeps changing, so callers may keep or alter
                // each tuple.
                yield return (int[])current.Clone();
                int dim = current.Length - 1;
                while (dim >= 0)
                {
                    current[dim]++;
                    if (current[dim] < _lowerBounds[dim] + _lengths[dim])
                    {
                        break;
                    }
                    current[dim] = _lowerBounds[dim];
                    dim--;
                }
                // The carry ran past dimension 0, so every tuple is done: bounds [1..2]x[0..1]
                // yield [1,0], [1,1], [2,0], [2,1] and then stop here.
                if (dim < 0)
                {
                    yield break;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
