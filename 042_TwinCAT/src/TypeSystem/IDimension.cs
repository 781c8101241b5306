namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an array dimension
    /// </summary>
    public interface IDimension
    {

        /// <summary>
        /// Gets the number of elements in the array dimension
        /// </summary>
        int ElementCount { get; }

        /// <summary>
        /// Gets the lower bound index of the dimension
        /// </summary>
        int LowerBound { get; }

    }
}
