/*
 * Wraps an ADS result whose value is an untyped object; the shared Empty instance holds a null
 * value, AdsErrorCode.None and invoke id 0.
 */
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Anytype resut
    /// </summary>
    [DebuggerDisplay("Result = {ErrorCode}, Value = {Value}")]
    public class ResultAnyValue : ResultValue<object>
    {
        private static ResultAnyValue s_empty = new ResultAnyValue(AdsErrorCode.None, null, 0);

        public ResultAnyValue(AdsErrorCode errorCode, object value, uint invokeId)
            : base(errorCode, value, invokeId)
        {

        }

        public static ResultAnyValue Empty => s_empty;
    }
}
