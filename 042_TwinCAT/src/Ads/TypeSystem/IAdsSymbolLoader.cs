using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Loads the symbols and data types of an ADS device.
    /// </summary>
    public interface IAdsSymbolLoader : ISymbolLoader
    {
    }
}
