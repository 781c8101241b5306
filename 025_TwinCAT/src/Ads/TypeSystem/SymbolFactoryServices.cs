using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// The services symbols are created with: the binder and the symbol factory.
    /// </summary>
    public class SymbolFactoryServices : ISymbolFactoryServices
    {
        public SymbolFactoryServices(IBinder binder, ISymbolFactory symbolFactory)
        {
            Binder = binder;
            SymbolFactory = symbolFactory;
        }

        public IBinder Binder { get; }

        public ISymbolFactory SymbolFactory { get; }
    }
}
