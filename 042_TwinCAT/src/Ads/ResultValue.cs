/*
 * Extends ResultAds with a value of type T that is set once in the constructor, while the error
 * code can still change through SetError. Error results and Empty carry default(T), which is null
 * for reference types, so Value only has meaning when the result succeeded.
 */
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Result of an ADS request carrying a value.
    /// </summary>
    [DebuggerDisplay("Result = {ErrorCode}, Value = {Value}")]
    public class ResultValue<T> : ResultAds
    {
        private T _value;

        public ResultValue(AdsErrorCode errorCode, T value, uint invokeId) : base(errorCode, invokeId)
        {
            _value = value;
        }

        public ResultValue(AdsErrorCode errorCode, T value) : this(errorCode, value, 0)
        {
        }

        /// <summary>A succeeded result with the value.</summary>
        public ResultValue(T value) : this(AdsErrorCode.NoError, value, 0)
        {
        }

        public T Value => _value;

        /// <summary>
        /// The new modifier hides ResultAds.Empty so this type returns a ResultValue&lt;T&gt;; the
        /// ! silences the nullable warning for default(T).
        /// </summary>
        public static new ResultValue<T> Empty => new ResultValue<T>(AdsErrorCode.NoError, default(T)!, 0);

        public static ResultValue<T> CreateSuccess(T value) => new ResultValue<T>(AdsErrorCode.NoError, value, 0);

        public static ResultValue<T> CreateSuccess(T value, uint invokeId) => new ResultValue<T>(AdsErrorCode.NoError, value, invokeId);

        /// <summary>
        /// Hides the base CreateError for the same reason and carries default(T) as the value.
        /// </summary>
        public static new ResultValue<T> CreateError(AdsErrorCode errorCode) => new ResultValue<T>(errorCode, default(T)!, 0);

        public static new ResultValue<T> CreateError(AdsErrorCode errorCode, uint invokeId) => new ResultValue<T>(errorCode, default(T)!, invokeId);
    }
}
