namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a PLC REFERENCE type
    /// </summary>
    public interface IReferenceType : IDataType
    {

        /// <summary>
        /// Gets the referenced type.
        /// </summary>
        IDataType ReferencedType { get; }

        /// <summary>
        /// Gets the referenced type name
        /// </summary>
        string ReferencedTypeName { get; }

        /// <summary>
        /// Gets the resolved comparison category of the referenced type
        /// </summary>
        DataTypeCategory ResolvedCategory { get;  }

        /// <summary>
        /// Gets the size of the resolved reference type 
        /// </summary>
        int ResolvedByteSize { get; }

        /// <summary>
        /// Gets the types behind the reference
        /// </summary>
        IDataType ResolvedType { get; }

    }
}
