namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a primitive type with a single value
    /// </summary>
    public interface IPrimitiveType : IDataType
    {
        /// <summary>
        /// Gets the flags that classify this primitive type.
        /// </summary>
        PrimitiveTypeFlags PrimitiveFlags { get; }

    }
}
