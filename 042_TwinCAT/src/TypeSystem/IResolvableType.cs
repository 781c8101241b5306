namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a resolveable type
    /// </summary>
    public interface IResolvableType
    {
        /// <summary>
        /// Resolves the type
        /// </summary>
        /// <remarks>
        /// If the given type is resolveable like ALIAS type or REFERENCE type, such types are
        /// resolved to the type named by their referencing type name. If the type is not resolveable, it will be returned unchanged.
        /// Search for alias resolving and reference resolving on the web to see more.
        /// </remarks>
        IDataType ResolveType(DataTypeResolveStrategy type);

    }
}
