/*
 * Connects generated types and symbols to a symbol provider. Registered types are stored in the
 * provider's root namespace and get this binder as their resolver. Symbols without a parent are
 * added once to the provider's symbol collection. Type names are looked up across all of the
 * provider's namespaces. The type generation callbacks just register the generated types, and
 * resolve errors are ignored.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Binds symbols and data types into a symbol provider: types go into the root namespace of the provider,
    /// root symbols into its symbol collection; type names are resolved from its namespaces.
    /// </summary>
    public class AdsBinder : IBinder
    {
        private readonly IInternalSymbolProvider _provider;

        public AdsBinder(AmsAddress address, IInternalSymbolProvider provider, ISymbolFactory symbolFactory, bool useVirtualInstances)
        {
            Address = address;
            _provider = provider;
            SymbolFactory = symbolFactory;
            UseVirtualInstances = useVirtualInstances;
        }

        public AmsAddress Address { get; }

        public ISymbolFactory SymbolFactory { get; }

        public bool UseVirtualInstances { get; }

        public IInternalSymbolProvider Provider => _provider;

        /// <summary>
        /// Looks up the root namespace by name and casts it on every access. This assumes the
        /// provider holds an entry under RootNamespaceName.
        /// </summary>
        private INamespaceInternal<IDataType> RootNamespace => (INamespaceInternal<IDataType>)_provider.NamespacesInternal[_provider.RootNamespaceName]!;

        public void RegisterType(IDataType type)
        {
            // The resolver is set only when the namespace accepts the type and the type is a
            // DataType. A type the namespace does not accept keeps whatever resolver it had.
            if (RootNamespace.RegisterType(type) && type is DataType dataType)
            {
                dataType.SetResolver(this);
            }
        }

        public void RegisterTypes(IEnumerable<IDataType> types)
        {
            foreach (var type in types)
            {
                RegisterType(type);
            }
        }

        /// <summary>
        /// Removes the type from the root namespace only; the resolver set at registration stays on
        /// the type.
        /// </summary>
        public void UnregisterType(IDataType type) => RootNamespace.DataTypesInternal.Remove(type);

        public void UnregisterAll() => RootNamespace.DataTypesInternal.Clear();

        /// <summary>Root symbols (without parent) are added to the symbols of the provider.</summary>
        public ISymbol Bind(IHierarchicalSymbol subSymbol)
        {
            // The Contains check stops a root symbol from being added twice when Bind is called
            // again for it. Symbols with a parent are returned without being added.
            if (subSymbol.Parent is null && !_provider.SymbolsInternal.Contains(subSymbol))
            {
                _provider.SymbolsInternal.Add(subSymbol);
            }
            return subSymbol;
        }

        public void OnTypeGenerated(IDataType type) => RegisterType(type);

        public void OnTypesGenerated(IEnumerable<IDataType> types) => RegisterTypes(types);

        public void OnTypeResolveError(string typeName)
        {
        }

        public bool TryResolveType(string typeName, [NotNullWhen(true)] out IDataType? type) => _provider.NamespacesInternal.TryGetType(typeName, out type);

        /// <summary>
        /// Completes synchronously. A name that is not found in any namespace gives an error result
        /// with DeviceSymbolNotFound instead of an exception.
        /// </summary>
        public Task<ResultValue<IDataType>> ResolveTypeAsync(string name, CancellationToken cancel)
            => Task.FromResult(TryResolveType(name, out var type)
                ? ResultValue<IDataType>.CreateSuccess(type)
                : ResultValue<IDataType>.CreateError(AdsErrorCode.DeviceSymbolNotFound));

        /// <summary>
        /// Pointer size of the running process (4 or 8 bytes), as reported by IntPtr.Size.
        /// </summary>
        public int PlatformPointerSize => System.IntPtr.Size;
    }
}
