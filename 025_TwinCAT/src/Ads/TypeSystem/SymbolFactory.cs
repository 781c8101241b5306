using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Creates symbols; it knows the services (binder) it works with once initialized.
    /// </summary>
    public class SymbolFactory : ISymbolFactory
    {
        public SymbolFactory(bool useVirtualInstances)
        {
            UseVirtualInstances = useVirtualInstances;
        }

        /// <summary>Dotted instance names may be put together into virtual struct instances.</summary>
        public bool UseVirtualInstances { get; }

        public ISymbolFactoryServices? FactoryServices { get; private set; }

        public void Initialize(ISymbolFactoryServices services) => FactoryServices = services;
    }
}
