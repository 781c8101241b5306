using System;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS control state interface.
/// </summary>
public interface IAdsStateControlTimeout
{
    /// <summary>
    /// Writes the control.
    /// </summary>
    /// <param name="stateInfo">The state info.</param>
    /// <param name="timeout">The timeout.</param>
    void WriteControl(StateInfo stateInfo, int timeout);

    /// <summary>
    /// Writes the ams control.
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="timeout">The timeout.</param>
    void WriteControl(StateInfo stateInfo, ReadOnlyMemory<byte> writeBuffer, int timeout);

    /// <summary>
    /// Read the current local ads state in the buffer.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <returns></returns>
    StateInfo ReadState(int timeout);

    /// <summary>
    /// Tries to read the current local ads state.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <param name="stateInfo">State info.</param>
    AdsErrorCode TryReadState(int timeout, out StateInfo stateInfo);

    /// <summary>
    /// Tries to write an ams control
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="timeout">The timeout.</param>
    AdsErrorCode TryWriteControl(StateInfo stateInfo, ReadOnlyMemory<byte> writeBuffer, int timeout);

    /// <summary>
    /// Tries to write an ams control
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    /// <param name="timeout">The timeout.</param>
    AdsErrorCode TryWriteControl(StateInfo stateInfo, int timeout);
}
