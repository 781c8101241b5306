/*
 * Bundles the type binder with the symbol factory for symbol creation.
 */
namespace TwinCAT.TypeSystem
{

    public interface ISymbolFactoryServices
    {

        IBinder Binder { get; }
        ISymbolFactory SymbolFactory { get; }
    }
}
