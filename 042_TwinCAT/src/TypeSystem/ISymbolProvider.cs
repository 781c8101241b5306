using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an instance returning ADS symbols
    /// </summary>
    public interface ISymbolProvider : ISymbolServer
    {
        /// <summary>
        /// Gets all namespaces assigned to this symbol loader.
        /// </summary>
        INamespaceCollection<IDataType> Namespaces { get; }

        /// <summary>
        /// Gets the root namespace part of the provider
        /// </summary>
        string RootNamespaceName { get; }

        /// <summary>
        /// Gets the root namespace
        /// </summary>
        INamespace<IDataType> RootNamespace { get;  }
    }
}
