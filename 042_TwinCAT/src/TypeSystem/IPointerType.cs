namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an ADS POINTER TO type
    /// </summary>
    public interface IPointerType : IDataType
    {

        /// <summary>
        /// Gets the type referenced by the POINTER
        /// </summary>
        IDataType ReferencedType { get; }

        /// <summary>
        /// Gets the referenced type name
        /// </summary>
        string ReferenceTypeName { get; }

    }
}
