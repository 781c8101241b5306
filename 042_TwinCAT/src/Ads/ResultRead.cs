using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Base for read results. It records only how many bytes were read, not the bytes themselves.
    /// </summary>
    [DebuggerDisplay("Result={ErrorCode},ReadBytes={ReadBytes},InvokeID={InvokeId}")]
    public class ResultRead : ResultAds
    {
        /// <summary>
        /// Shared Empty instance: code None, zero bytes, invoke id 0.
        /// </summary>
        private static ResultRead s_empty = new ResultRead(AdsErrorCode.None, 0, 0);

        /// <summary>
        /// Allocates an instance whith a given ads error code and as many read bytes.
        /// </summary>
        public ResultRead(AdsErrorCode errorCode, int readBytes)
            : this(errorCode,readBytes,0)
        {
        }

        /// <summary>
        /// Allocates an instance whith a given ads error code and as many read bytes.
        /// </summary>
        public ResultRead(AdsErrorCode errorCode, int readBytes, uint invokeId) :
            base(errorCode,invokeId)
        {
            this._readBytes = readBytes;
        }

        private int _readBytes;

        /// <summary>
        /// Fixed at construction. Derived types pass their data length here.
        /// </summary>
        public int ReadBytes => _readBytes;

        public static ResultRead Empty => s_empty;

    }
}
