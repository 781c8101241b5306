using System.Collections.Generic;
using System.ComponentModel;
using TwinCAT.Ads.Internal;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS handle cache provider.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAdsHandleCacheProvider
{
    /// <summary>
    /// Gets the handle cache.
    /// </summary>
    IHandleCache GetHandleCache();

    /// <summary>
    /// Handle bag.
    /// </summary>
    /// <param name="instancePath">The symbol instance paths.</param>
    /// <param name="relaxSubErrors">Relax error codes for single sum command entries. Successful handles are returned.</param>
    /// <returns></returns>
    IDisposableHandleBag<string> CreateHandleBag(string[] instancePath, bool relaxSubErrors);

    /// <summary>
    /// Creates the notification handle bag.
    /// </summary>
    /// <param name="symbols">The symbols.</param>
    /// <param name="relaxSubErrors">if set to <c>true</c> [relax sub errors].</param>
    /// <param name="settings">The settings.</param>
    /// <param name="userData">The notification userData.</param>
    /// <returns></returns>
    IDisposableHandleBag<ISymbol> CreateNotificationHandleBag(ISymbol[] symbols, bool relaxSubErrors, NotificationSettings settings, object[] userData);

    /// <summary>
    /// Creates the notification ex handle bag.
    /// </summary>
    /// <param name="symbols">The symbols.</param>
    /// <param name="relaxSubErrors">if set to <c>true</c> [relax sub errors].</param>
    /// <param name="settings">The settings.</param>
    /// <param name="userData">The notification userData.</param>
    /// <returns></returns>
    IDisposableHandleBag<AnySymbolSpecifier> CreateNotificationExHandleBag(IList<AnySymbolSpecifier> symbols, bool relaxSubErrors, NotificationSettings settings, object[] userData);

    /// <summary>
    /// Unregisters the handle bag.
    /// </summary>
    /// <param name="bag">The bag.</param>
    void UnregisterHandleBag(IDisposableHandleBag bag);
}
