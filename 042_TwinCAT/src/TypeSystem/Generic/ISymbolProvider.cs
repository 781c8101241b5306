namespace TwinCAT.TypeSystem.Generic;

/// <summary>
/// Reference to a data types
/// </summary>
public interface INamespace<TType>
    where TType : class, IDataType
{
    /// <summary>
    /// Namespace name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Types belonging to the namespace
    /// </summary>
    IDataTypeCollection<TType> DataTypes { get; }
}

/// <summary>
/// Read access to a catalog of symbols and data types, with the types grouped into namespaces.
/// RootNamespaceName gives the name of the entry that RootNamespace returns.
/// IInternalSymbolProvider exposes the same three collections under names ending in Internal.
/// </summary>
public interface ISymbolProvider<TNamespace, TDataType, TSymbol>
    where TDataType : class, IDataType
    where TSymbol : class, ISymbol
{
    /// <summary>
    /// Namespaces contained in the system
    /// </summary>
    INamespaceCollection<TDataType> Namespaces { get; }

    /// <summary>
    /// Name of the root namespace
    /// </summary>
    string RootNamespaceName { get; }

    /// <summary>
    /// Root Namespace
    /// </summary>
    INamespace<TDataType> RootNamespace { get; }

    /// <summary>
    /// Returns all symbols
    /// </summary>
    ISymbolCollection<TSymbol> Symbols { get; }

    /// <summary>
    /// Returns all dat types
    /// </summary>
    IDataTypeCollection<TDataType> DataTypes { get; }
}

/// <summary>
/// Internal symbol provider
/// </summary>
public interface IInternalSymbolProvider<TType, TSymbol>
    where TType : class, IDataType
    where TSymbol : class, ISymbol
{
    /// <summary>
    /// Namespaces contained in the system
    /// </summary>
    INamespaceCollection<TType> NamespacesInternal { get; }

    /// <summary>
    /// Returns all symbols
    /// </summary>
    ISymbolCollection<TSymbol> SymbolsInternal { get; }

    /// <summary>
    /// Returns all dat types
    /// </summary>
    IDataTypeCollection<TType> DataTypesInternal { get; }
}
