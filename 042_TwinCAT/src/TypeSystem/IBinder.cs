using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Resolves type names
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IBinder : IDataTypeResolver
    {
        /// <summary>
        /// Adds a type
        /// </summary>
        void RegisterType(IDataType type);
        /// <summary>
        /// Adds several types at once.
        /// </summary>
        void RegisterTypes(IEnumerable<IDataType> types);
        /// <summary>
        /// Removes a single registered type.
        /// </summary>
        void UnregisterType(IDataType type);
        /// <summary>
        /// Removes all registered types.
        /// </summary>
        void UnregisterAll();

        /// <summary>
        /// Binds a sub symbol.
        /// </summary>
        /// <param name="subSymbol">The subsymbol node to bind</param>
        ISymbol Bind(IHierarchicalSymbol subSymbol);

        /// <summary>
        /// Gets the internal symbol provider
        /// </summary>
        IInternalSymbolProvider Provider { get;}
        /// <summary>
        /// Notifies the binder that a type was generated.
        /// </summary>
        void OnTypeGenerated(IDataType type);
        /// <summary>
        /// Notifies the binder about several generated types at once.
        /// </summary>
        void OnTypesGenerated(IEnumerable<IDataType> types);
        /// <summary>
        /// Reports a type name that could not be resolved.
        /// </summary>
        void OnTypeResolveError(string typeName);

    }}
