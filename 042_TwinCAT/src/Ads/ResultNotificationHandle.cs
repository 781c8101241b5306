using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Notification handle.
    /// </summary>
    [DebuggerDisplay("Result = {ErrorCode}, NotificationHandle = {NotificationHandle}, SymbolHandle = {SymbolHandle}")]
    public class ResultNotificationHandle : ResultAds
    {
        /// <summary>
        /// Zero in both handle fields marks a result that carries no handle, as produced by Empty
        /// and both CreateError overloads.
        /// </summary>
        uint _notificationHandle;
        uint _symbolHandle;

        /// <summary>
        /// Notification handle.
        /// </summary>
        /// <param name="notificationHandle"></param>
        /// <param name="symbolHandle"></param>
        /// <param name="invokeId"></param>
        /// <param name="errorCode"></param>
        public ResultNotificationHandle(AdsErrorCode errorCode, uint notificationHandle, uint symbolHandle, uint invokeId)
            : base(errorCode, invokeId)
        {
            // Handles are stored as given and never checked, so a success result built with zero
            // handles looks the same as Empty apart from its invoke id.
            _notificationHandle = notificationHandle;
            _symbolHandle = symbolHandle;
        }

        /// <summary>
        /// Notification handle.
        /// </summary>
        /// <param name="notificationHandle"></param>
        /// <param name="symbolHandle"></param>
        /// <param name="errorCode"></param>
        public ResultNotificationHandle(AdsErrorCode errorCode, uint notificationHandle, uint symbolHandle)
            : this(errorCode, notificationHandle, symbolHandle, 0)
        {
        }

        /// <summary>
        /// Notification handle.
        /// </summary>
        public uint NotificationHandle
        {
            get
            {
                return _notificationHandle;
            }
        }

        /// <summary>
        /// Symbol handle.
        /// </summary>
        public uint SymbolHandle
        {
            get
            {
                return _symbolHandle;
            }
        }

        /// <summary>
        /// One shared instance backs Empty, so every caller gets the same object with no error and
        /// all handles and the invoke id at zero.
        /// </summary>
        static ResultNotificationHandle s_empty = new ResultNotificationHandle(AdsErrorCode.NoError, 0, 0, 0);
        /// <summary>
        /// Return an empty result object
        /// </summary>
        public static ResultNotificationHandle Empty
        {
            get
            {
                return s_empty;
            }
        }

        /// <summary>
        /// Create an error
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public static ResultNotificationHandle CreateError(AdsErrorCode errorCode)
        {
            // Handles and invoke id stay zero, so callers should check ErrorCode before using
            // NotificationHandle or SymbolHandle.
            return new ResultNotificationHandle(errorCode, 0, 0, 0);
        }

        /// <summary>
        /// Create an error
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="invokeId"></param>
        /// <returns></returns>
        public static ResultNotificationHandle CreateError(AdsErrorCode errorCode, uint invokeId)
        {
            return new ResultNotificationHandle(errorCode, 0, 0, invokeId);
        }

        /// <summary>
        /// Create a succesful result
        /// </summary>
        /// <param name="notificationHandle"></param>
        /// <param name="symbolHandle"></param>
        /// <returns></returns>
        public static ResultNotificationHandle CreateSuccess(uint notificationHandle, uint symbolHandle)
        {
            // The invoke id falls back to zero through the shorter constructor.
            return new ResultNotificationHandle(AdsErrorCode.NoError, notificationHandle, symbolHandle);
        }

        /// <summary>
        /// Create a succesful result
        /// </summary>
        /// <param name="notificationHandle"></param>
        /// <param name="symbolHandle"></param>
        /// <param name="invokeId"></param>
        /// <returns></returns>
        public static ResultNotificationHandle CreateSuccess(uint notificationHandle, uint symbolHandle, uint invokeId)
        {
            return new ResultNotificationHandle(AdsErrorCode.NoError, notificationHandle, symbolHandle, invokeId);
        }

        /// <summary>
        /// Cast to result handle.
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static explicit operator ResultHandle(ResultNotificationHandle r)
        {
            // Only the notification handle survives the cast; SymbolHandle is dropped, so the cast
            // cannot be undone to get the symbol handle back.
            return new ResultHandle(r.ErrorCode, r.NotificationHandle, r.InvokeId);
        }
    }

}
