using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.SumCommand;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS resurrection handle interface.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAdsResurrectHandles
{
    /// <summary>
    /// Resurrects this instance.
    /// </summary>
    /// <returns></returns>
    ResultSumHandles Resurrect();

    /// <summary>
    /// Resurrects the asynchronous.
    /// </summary>
    Task<ResultSumHandles> ResurrectAsync(CancellationToken cancel);

    /// <summary>
    /// Resurrects the specified client handle.
    /// </summary>
    /// <param name="clientHandle">The client handle.</param>
    /// <returns></returns>
    ResultHandle Resurrect(uint clientHandle);

    /// <summary>
    /// Resurrects the asynchronous.
    /// </summary>
    /// <param name="clientHandle"></param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultHandle> ResurrectAsync(uint clientHandle, CancellationToken cancel);
}
