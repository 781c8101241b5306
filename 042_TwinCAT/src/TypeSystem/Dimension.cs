/*
 * Describes one array dimension by its lower bound and element count, and derives the inclusive
 * upper bound from them.
 */
namespace TwinCAT.TypeSystem
{
    using System.ComponentModel;
    using System.Diagnostics;

    [DebuggerDisplay("{_lowerBound}..{UpperBound }(Elements:{_elementCount})")]
    public class Dimension : IDimension
    {
        private int _lowerBound;
        private int _elementCount;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Dimension(
            int lowerBound,
            int elementCount)
        {
            // Zero elements is allowed; then UpperBound is one below LowerBound, e.g. lower 5 and
            // count 0 give 4.
            if (elementCount < 0)
                throw new System.ArgumentOutOfRangeException("elementCount", "ElementCount is negative!");

            _lowerBound = lowerBound;
            _elementCount = elementCount;
        }

        public int LowerBound => _lowerBound;

        /// <summary>
        /// For example, lower 1 with 10 elements gives 1 + 10 - 1 = 10.
        /// </summary>
        public int UpperBound => _lowerBound + _elementCount - 1;

        public int ElementCount => _elementCount;
    }
}
