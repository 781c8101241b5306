namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an ADS array type
    /// </summary>
    public interface IArrayType : IDataType, IBitSize {

        /// <summary>
        /// Gets the array dimensions
        /// </summary>
        IDimensionCollection Dimensions { get; }

        /// <summary>
        /// Gets the element type
        /// </summary>
        IDataType ElementType { get; }

        /// <summary>
        /// Gets the element type name name
        /// </summary>
        string ElementTypeName { get; }

        /// <summary>
        /// Specifies whether the array is jagged
        /// </summary>
        bool IsJagged { get; }

        /// <summary>
        /// Gets the jagged level
        /// </summary>
        int JaggedLevel { get; }

    }
}
