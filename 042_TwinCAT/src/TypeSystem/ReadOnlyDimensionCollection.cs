namespace TwinCAT.TypeSystem
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// This is a read only implementation
    /// </summary>
    public class ReadOnlyDimensionCollection : ReadOnlyCollection<IDimension>, IDimensionCollection
    {
        /// <summary>
        /// ReadOnlyCollection wraps the given collection rather than copying it, so later changes
        /// to it show through this view.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ReadOnlyDimensionCollection(DimensionCollection coll) : base(coll)
        {
        }

        /// <summary>
        /// Evaluated on every access.
        /// </summary>
        public static ReadOnlyDimensionCollection Empty => DimensionCollection.Empty.AsReadOnly();

        /// <summary>
        /// Gets the amount of elements of the collection
        /// </summary>
        public int ElementCount => ((DimensionCollection)this.Items).ElementCount;

        /// <summary>
        /// The lowest bounds of the collection.
        /// </summary>
        public int[] LowerBounds => ((DimensionCollection)this.Items).LowerBounds;

        /// <summary>
        /// Gets the upper bounds of the collection.
        /// </summary>
        public int[] UpperBounds => ((DimensionCollection)this.Items).UpperBounds;

        /// <summary>
        /// Determines if the collection is non-zero based.
        /// </summary>
        public bool IsNonZeroBased => ((DimensionCollection)this.Items).IsNonZeroBased;

        /// <summary>
        /// Gets dimensions lengths.
        /// </summary>
        /// <returns>The dimension lengths as array.</returns>
        public int[] GetDimensionLengths()
        {
            // The cast back to DimensionCollection holds because the only constructor accepts
            // nothing else.
            return ((DimensionCollection)this.Items).GetDimensionLengths();
        }
    }
}
