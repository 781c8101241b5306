namespace TwinCAT.Ads
{
    /// <summary>
    /// Abstraction of the ADS ResultReadWrite
    /// </summary>
    public class ResultReadWrite : ResultRead
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultReadWrite"/> class.
        /// </summary>
        /// <param name="errorCode">The error code</param>
        /// <param name="readBytes">The read bytes</param>
        /// <param name="invokeId"></param>
        public ResultReadWrite(AdsErrorCode errorCode, int readBytes, uint invokeId)
            : base(errorCode, readBytes, invokeId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultReadWrite"/> class.
        /// </summary>
        /// <param name="errorCode">The error code</param>
        /// <param name="readBytes">The read bytes</param>
        public ResultReadWrite(AdsErrorCode errorCode, int readBytes)
            : this(errorCode, readBytes, 0)
        {
        }


        /// <summary>
        /// One shared instance: Empty returns the same object on every call.
        /// </summary>
        private static ResultReadWrite s_empty = new(AdsErrorCode.None, 0, 0);
        /// <summary>
        /// Hides ResultRead.Empty so this type is returned without a cast.
        /// </summary>
        public static new ResultReadWrite Empty => s_empty;

        /// <summary>
        /// Creates a single success result.
        /// </summary>
        /// <param name="readBytes">Number of bytes read.</param>
        /// <returns></returns>
        public static new ResultReadWrite CreateSuccess(int readBytes)
        {
            // Without an explicit invoke id the result carries 0.
            return new(AdsErrorCode.NoError, readBytes, 0);
        }

        /// <summary>
        /// Creates a single success result.
        /// </summary>
        /// <param name="readBytes">Number of bytes read.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <returns></returns>
        public static new ResultReadWrite CreateSuccess(int readBytes, uint invokeId)
        {
            return new(AdsErrorCode.NoError, readBytes, invokeId);
        }


        /// <summary>
        /// Creates a single error result.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public static new ResultReadWrite CreateError(AdsErrorCode errorCode)
        {
            // Error results always report 0 bytes read, and this overload sets the invoke id to 0.
            return new(errorCode, 0, 0);
        }

        /// <summary>
        /// Creates a single error result.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public static new ResultReadWrite CreateError(AdsErrorCode errorCode, uint invokeId)
        {
            return new(errorCode, 0, invokeId);
        }
    }
}
