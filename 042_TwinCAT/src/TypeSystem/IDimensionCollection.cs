using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Collection of array dimensions
    /// </summary>
    public interface IDimensionCollection : IList<IDimension>
    {
        /// <summary>
        /// Gets the lower bounds of the array dimensions
        /// </summary>
        int[] LowerBounds { get; }

        /// <summary>
        /// Gets the upper bounds of the array dimensions
        /// </summary>
        int[] UpperBounds { get; }

        /// <summary>
        /// Gets the number of elements in the array declared by the dimensions
        /// </summary>
        int ElementCount { get; }

        /// <summary>
        /// Gets all element counts per dimension
        /// </summary>
        /// <returns></returns>
        int[] GetDimensionLengths();

        /// <summary>
        /// Specifies whether the lower bound index is 0 or not
        /// </summary>
        bool IsNonZeroBased { get; }

    }
}
