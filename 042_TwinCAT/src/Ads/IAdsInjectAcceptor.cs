using System.ComponentModel;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS injection acceptor.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAdsInjectAcceptor
{
    /// <summary>
    /// Injects the error.
    /// </summary>
    /// <param name="errorCode">The error code.</param>
    /// <returns>AdsErrorCode.</returns>
    AdsErrorCode InjectError(AdsErrorCode errorCode);

    /// <summary>
    /// Injects the symbol version changed.
    /// </summary>
    void InjectSymbolVersionChanged();

    /// <summary>
    /// Disables sum commands.
    /// </summary>
    void DisableSumCommands(bool disable);
}
