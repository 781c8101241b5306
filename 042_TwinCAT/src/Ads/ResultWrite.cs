/*
 * Reports the outcome of an ADS write as an error code plus an invoke id, with factory methods for
 * success and error.
 */
namespace TwinCAT.Ads
{
    public class ResultWrite : ResultAds
    {
        /// <summary>
        /// Builds a new instance on each access rather than returning a cached one.
        /// </summary>
        public static ResultWrite Empty => new ResultWrite(AdsErrorCode.None);

        public ResultWrite(AdsErrorCode errorCode, uint invokeId)
            : base(errorCode, invokeId)
        {
        }

        public ResultWrite(AdsErrorCode errorCode)
            : this(errorCode, 0)
        {
        }

        /// <summary>
        /// Copies only the error code from another result; a null result yields NoError, and the
        /// given invoke id replaces the source's.
        /// </summary>
        public ResultWrite(ResultAds result, uint invokeId) 
            : this(result?.ErrorCode ?? AdsErrorCode.NoError, invokeId) 
        { 
        }

        public static ResultWrite CreateSuccess()
        {
            return new ResultWrite(AdsErrorCode.NoError,0);
        }

       
        public static ResultWrite CreateSuccess(uint invokeId)
        {
            return new ResultWrite(AdsErrorCode.NoError,invokeId);
        }

        public static ResultWrite CreateError(AdsErrorCode errorCode)
        {
            return new ResultWrite(errorCode,0);
        }

        public static ResultWrite CreateError(AdsErrorCode errorCode, uint invokeId)
        {
            return new ResultWrite(errorCode, invokeId);
        }

    }
}
