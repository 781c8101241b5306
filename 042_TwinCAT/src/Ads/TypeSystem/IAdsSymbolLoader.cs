using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Loads the symbols and data types of an ADS device.
    /// </summary>
    public interface IAdsSymbolLoader : ISymbolLoader
    {
        /// <summary>
        /// Address of the device whose symbols are loaded.
        /// </summary>
        AmsAddress ImageBaseAddress { get; }
    }
}
