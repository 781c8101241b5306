namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an instance of a REFERENCE variable.
    /// </summary>
    public interface IReferenceInstance : ISymbol
    {

        /// <summary>
        /// Gets the resolved category of the referenced type.
        /// </summary>
        DataTypeCategory ResolvedCategory { get; }

        /// <summary>
        /// Gets the size of the referenced type.
        /// </summary>
        int ResolvedByteSize { get; }

        /// <summary>
        /// Gets the referenced type
        /// </summary>
        IDataType ReferencedType { get; }

        /// <summary>
        /// Gets the resolved referenced type.
        /// </summary>
        IDataType ResolvedType { get; }
    }
}
