namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a resolvable instance 
    /// </summary>
    public interface IResolvableInstanceType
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
