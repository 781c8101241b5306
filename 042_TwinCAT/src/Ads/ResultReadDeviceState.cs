/*
 * Defines two ADS result types, one carrying a StateInfo and one carrying an AdsState. Each has a
 * shared Empty instance and factory methods that pair NoError with a given state, or an error code
 * with an empty or zero state.
 */
using System.Diagnostics;

namespace TwinCAT.Ads;

[DebuggerDisplay("Result = {ErrorCode}, State = {State}")]
public class ResultReadDeviceState : ResultAds
{
    /// <summary>
    /// Built with the default StateInfo, while the error factories use StateInfo.Empty.
    /// </summary>
    private static ResultReadDeviceState s_empty = new ResultReadDeviceState(AdsErrorCode.None, default, 0);

    public ResultReadDeviceState(AdsErrorCode errorCode, StateInfo state, uint invokeId) :
        base(errorCode, invokeId)
    {
        this._state = state;
    }

    private StateInfo _state;

    public StateInfo State => _state;

    public static ResultReadDeviceState Empty => s_empty;

    /// <summary>
    /// Error results carry StateInfo.Empty and invoke id 0 unless an invoke id is passed.
    /// </summary>
    public static ResultReadDeviceState CreateError(AdsErrorCode errorCode)
    {
        return new ResultReadDeviceState(errorCode, StateInfo.Empty, 0);
    }

    public static ResultReadDeviceState CreateError(AdsErrorCode errorCode, uint invokeId)
    {
        return new ResultReadDeviceState(errorCode, StateInfo.Empty, invokeId);
    }

    public static ResultReadDeviceState CreateSuccess(StateInfo state)
    {
        return new ResultReadDeviceState(AdsErrorCode.NoError, state, 0);
    }

    public static ResultReadDeviceState CreateSuccess(StateInfo state, uint invokeId)
    {
        return new ResultReadDeviceState(AdsErrorCode.NoError, state, invokeId);
    }
}

[DebuggerDisplay("Result = {ErrorCode}, State = {State}")]
public class ResultReadAdsState : ResultAds
{
    /// <summary>
    /// Holds the default AdsState with AdsErrorCode.None and invoke id 0, and is shared by every
    /// Empty access.
    /// </summary>
    private static ResultReadAdsState s_empty = new ResultReadAdsState(AdsErrorCode.None, default, 0);

    public ResultReadAdsState(AdsErrorCode errorCode, AdsState state) :
        this(errorCode,state, 0)
    {
    }

    public ResultReadAdsState(AdsErrorCode errorCode, AdsState state, uint invokeId) :
        base(errorCode, invokeId)
    {
        this._state = state;
    }

    private AdsState _state;

    public AdsState State => _state;

    public static ResultReadAdsState Empty => s_empty;

    /// <summary>
    /// The state is built from the literal 0 and the invoke id is 0.
    /// </summary>
    public static ResultReadAdsState CreateError(AdsErrorCode errorCode)
    {
        return new ResultReadAdsState(errorCode, 0, 0);
    }

    public static ResultReadAdsState CreateSuccess(AdsState state)
    {
        return new ResultReadAdsState(AdsErrorCode.NoError, state, 0);
    }

}
