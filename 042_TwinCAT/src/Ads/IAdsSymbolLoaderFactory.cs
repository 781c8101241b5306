using System.ComponentModel;
using TwinCAT.Ads.TypeSystem;

namespace TwinCAT.Ads;

/// <summary>
/// A factory for AdsSymbolLoader instances.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAdsSymbolLoaderFactory
{
    /// <summary>
    /// Creates the symbol loader.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="settings">The settings.</param>
    /// <returns></returns>
    IAdsSymbolLoader CreateSymbolLoader(ISession session, ISymbolLoaderSettings settings);
}
