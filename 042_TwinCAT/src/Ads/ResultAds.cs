/*
 * Pairs the error code of an ADS request with its invoke id. Succeeded is true only for NoError,
 * and ThrowOnError turns any other code into an AdsErrorException. The factory methods without an
 * id and the single-argument constructor use invoke id 0. SetError can still change the error code
 * after construction, while the invoke id stays fixed.
 */
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Result of an ADS request: the <see cref="AdsErrorCode"/> and the invoke id of the request.
    /// </summary>
    [DebuggerDisplay("Result = {ErrorCode}, InvokeId = {InvokeId}")]
    public class ResultAds
    {
        /// <summary>
        /// Not readonly so SetError can change it; Succeeded, Failed and ThrowOnError read it anew
        /// on each call.
        /// </summary>
        private AdsErrorCode _errorCode;
        private uint _invokeId;

        public ResultAds(AdsErrorCode errorCode, uint invokeId)
        {
            _errorCode = errorCode;
            _invokeId = invokeId;
        }

        public ResultAds(AdsErrorCode errorCode) : this(errorCode, 0)
        {
        }

        public AdsErrorCode ErrorCode => _errorCode;

        public uint InvokeId => _invokeId;

        public bool Succeeded => _errorCode == AdsErrorCode.NoError;

        public bool Failed => !Succeeded;

        /// <summary>
        /// Empty returns a new instance on each access, so SetError on one copy does not affect
        /// others.
        /// </summary>
        public static ResultAds Empty => new ResultAds(AdsErrorCode.NoError, 0);

        public static ResultAds CreateSuccess() => new ResultAds(AdsErrorCode.NoError, 0);

        public static ResultAds CreateSuccess(uint invokeId) => new ResultAds(AdsErrorCode.NoError, invokeId);

        public static ResultAds CreateError(AdsErrorCode errorCode) => new ResultAds(errorCode, 0);

        public static ResultAds CreateError(AdsErrorCode errorCode, uint invokeId) => new ResultAds(errorCode, invokeId);

        /// <summary>Sets the error code of this result.</summary>
        public void SetError(AdsErrorCode errorCode) => _errorCode = errorCode;

        /// <summary>Throws an <see cref="AdsErrorException"/> if the result failed.</summary>
        public void ThrowOnError()
        {
            if (Failed)
            {
                // The message embeds the enum name of the code, and the code itself is also passed
                // to the exception.
                throw new AdsErrorException($"ADS request failed with '{_errorCode}'", _errorCode);
            }
        }

        /// <summary>
        /// Uses the runtime type name, so a ResultValue&lt;int&gt; prints as "ResultValue`1:
        /// NoError".
        /// </summary>
        public override string ToString() => $"{GetType().Name}: {_errorCode}";
    }
}
