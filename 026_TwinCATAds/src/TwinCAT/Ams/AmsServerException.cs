using System;

namespace TwinCAT.Ams
{
    /** @addtogroup Exceptions
        @{
    */

    /// <summary>
    ///     Indicates that an AMS server attempt failed to complete successfully, even though the TcAdsClient was configured correctly.
    /// </summary>
    /// <remarks>
    ///     AmsExceptions may occur when the TwinCAT system is not running or the PLC cannot support more connections.<br />
    /// </remarks>
    [Serializable]
    public class AmsServerException : Exception
    {
        /// <summary>
        /// Holds AmsServerErrorCode.None when built from the message-only constructor, so a missing
        /// code can be told apart from a real one.
        /// </summary>
        private AmsServerErrorCode errorCode;

        /// <summary>
        ///     Constructs an AmsServerException with the specified detail message. The error code is not specified.
        /// </summary>
        /// <param name="message">The detail message (which is saved for later retrieval)</param>
        public AmsServerException(string message) : base(message) => errorCode = AmsServerErrorCode.None;

        /// <summary>
        ///     Constructs an AmsServerException with the specified detail message and errorCode.
        /// </summary>
        /// <param name="message">The detail message (which is saved for later retrieval)</param>
        /// <param name="errorCode">
        ///     The AmsErrorCode the AmsServerException reports.<br />
        /// </param>
        public AmsServerException(string message, AmsServerErrorCode errorCode) : base(message) => this.errorCode = errorCode;

        /// <summary>
        ///     The AmsErrorCode the AmsServerException reports.<br />
        /// </summary>
        public AmsServerErrorCode ErrorCode
        {
            get { return errorCode; }
            // The setter lets a handler attach or change the error code after construction, so
            // callers must not treat ErrorCode as fixed for the lifetime of the exception.
            set { errorCode = value; }
        }
    }

    /// @}
}
