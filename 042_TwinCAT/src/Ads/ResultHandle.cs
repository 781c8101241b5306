/*
 * Carries a handle number alongside the ADS error code and invoke id. Its factory methods set the
 * handle to 0 on error, and set the error code to NoError on success.
 */
namespace TwinCAT.Ads
{
    using System.Diagnostics;
    using TwinCAT.ValueAccess;

    [DebuggerDisplay("Result = {ErrorCode}, Handle = {Handle}")]
    public class ResultHandle : ResultAds
    {
        /// <summary>
        /// Shared by every Empty access, and reports NoError with handle 0 and invoke id 0.
        /// </summary>
        private static ResultHandle s_empty = new ResultHandle(AdsErrorCode.NoError, 0,0);

        public ResultHandle(AdsErrorCode errorCode, uint handle, uint invokeId) :
            base(errorCode, invokeId)
        {
            _handle = handle;
        }

        public ResultHandle(AdsErrorCode errorCode, uint handle)
            : this(errorCode,handle,0)
        {
        }

        private uint _handle;

        public uint Handle => _handle;

        public static ResultHandle Empty => s_empty;

        /// <summary>
        /// Converts to ResultHandleAccess by passing the handle, the error code cast to its int
        /// value, and the invoke id.
        /// </summary>
        public static implicit operator ResultHandleAccess (ResultHandle r)
        {
            return new ResultHandleAccess(r.Handle, (int)r.ErrorCode,r.InvokeId);
        }


        public static ResultHandle CreateError(AdsErrorCode errorCode)
        {
            return new ResultHandle(errorCode, 0,0);
        }

        public static ResultHandle CreateError(AdsErrorCode errorCode, uint invokeId)
        {
            return new ResultHandle(errorCode, 0, invokeId);
        }

        public static ResultHandle CreateSuccess(uint handle)
        {
            return new ResultHandle(AdsErrorCode.NoError, handle, 0);
        }

        public static ResultHandle CreateSuccess(uint handle, uint invokeId)
        {
            return new ResultHandle(AdsErrorCode.NoError, handle, invokeId);
        }
    }
}
