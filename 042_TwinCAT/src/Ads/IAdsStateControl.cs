using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS state controller.
/// </summary>
public interface IAdsStateControl
{
    /// <summary>
    /// Invoke a state change.
    /// </summary>
    /// <param name="stateInfo">The state infor</param>
    void WriteControl(StateInfo stateInfo);

    /// <summary>
    /// Writes the ams control.
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    void WriteControl(StateInfo stateInfo, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Writes the ams control.
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    AdsErrorCode TryWriteControl(StateInfo stateInfo, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Tries to write an ams control
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    AdsErrorCode TryWriteControl(StateInfo stateInfo);

    /// <summary>
    /// Writes the ams control asynchronous.
    /// </summary>
    /// <param name="state">The state.</param>
    /// <param name="deviceState">State of the device.</param>
    /// <param name="cancel">The cancel.</param>
    Task<ResultAds> WriteControlAsync(AdsState state, ushort deviceState, CancellationToken cancel);

    /// <summary>
    /// Writes the ams control asynchronous.
    /// </summary>
    /// <param name="state">The state.</param>
    /// <param name="deviceState">State of the device.</param>
    /// <param name="data">The data.</param>
    /// <param name="cancel">The cancel.</param>
    Task<ResultAds> WriteControlAsync(AdsState state, ushort deviceState, ReadOnlyMemory<byte> data, CancellationToken cancel);
}
