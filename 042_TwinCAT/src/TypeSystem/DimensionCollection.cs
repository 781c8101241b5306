/*
 * Keeps the dimensions of an array type as a list and derives lower bounds, inclusive upper
 * bounds, lengths and the total element count from them anew on each access.
 */
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The dimensions of an array type.
    /// </summary>
    public class DimensionCollection : List<IDimension>, IDimensionCollection
    {
        public DimensionCollection()
        {
        }

        /// <summary>Zero based dimensions with the given lengths.</summary>
        public DimensionCollection(int[] dimensionLengths)
        {
            foreach (var length in dimensionLengths)
            {
                // Each length becomes a zero-based dimension, so {3, 4} gives [0..2] and [0..3].
                Add(new Dimension(0, length));
            }
        }

        public DimensionCollection(IEnumerable<IDimension> dimensions) : base(dimensions)
        {
        }

        /// <summary>
        /// Empty builds a new instance on every access, so adding to one result never changes
        /// another.
        /// </summary>
        public static DimensionCollection Empty => new DimensionCollection();

        public int[] LowerBounds => this.Select(d => d.LowerBound).ToArray();

        /// <summary>
        /// The upper bound is inclusive: lower bound 1 with 5 elements gives 5.
        /// </summary>
        public int[] UpperBounds => this.Select(d => d.LowerBound + d.ElementCount - 1).ToArray();

        /// <summary>Count of all elements (the product of the dimension lengths).</summary>
        public int ElementCount => this.Count == 0 ? 0 : this.Aggregate(1, (count, d) => count * d.ElementCount);

        /// <summary>
        /// True as soon as one dimension starts at a bound other than 0.
        /// </summary>
        public bool IsNonZeroBased => this.Any(d => d.LowerBound != 0);

        public int[] GetDimensionLengths() => this.Select(d => d.ElementCount).ToArray();

        public ReadOnlyDimensionCollection AsReadOnly() => new ReadOnlyDimensionCollection(this);
    }
}
