namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Which kinds of types are followed when a data type is resolved to the type it stands for.
    /// </summary>
    public enum DataTypeResolveStrategy
    {
        /// <summary>Aliases are resolved to their base type.</summary>
        Alias = 1,
        /// <summary>Aliases and references are resolved to the base/referenced type.</summary>
        AliasReference = 2,
    }
}
