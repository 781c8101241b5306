/*
 * Carries the bytes returned by an ADS read next to the error code, and derives the inherited
 * ReadBytes count from the data length, so ReadBytes matches Data.Length as given at construction.
 * Factory methods pair NoError with given data, or an error code with empty data.
 */
namespace TwinCAT.Ads
{
    using System;

    public class ResultReadBytes : ResultRead
    {
        private static ResultReadBytes s_empty = new ResultReadBytes(AdsErrorCode.None, Memory<byte>.Empty,0);

        public ResultReadBytes(AdsErrorCode errorCode, ReadOnlyMemory<byte> data)
            : this(errorCode,data,0)
        {
        }
        /// <summary>
        /// A 5-byte payload gives ReadBytes 5; an empty payload gives 0.
        /// </summary>
        public ResultReadBytes(AdsErrorCode errorCode, ReadOnlyMemory<byte> data, uint invokeId)
            : base(errorCode, data.Length, invokeId)
        {
            this._data = data;
        }

        private ReadOnlyMemory<byte> _data;

        public static ResultReadBytes Empty => s_empty;

        public static ResultReadBytes CreateSuccess(ReadOnlyMemory<byte> data)
        {
            return new ResultReadBytes(AdsErrorCode.NoError, data,0);
        }

        public static ResultReadBytes CreateSuccess(ReadOnlyMemory<byte> data, uint invokeId)
        {
            return new ResultReadBytes(AdsErrorCode.NoError, data, invokeId);
        }

        /// <summary>
        /// Error results hold ReadOnlyMemory&lt;byte&gt;.Empty, so their ReadBytes is 0.
        /// </summary>
        public static ResultReadBytes CreateError(AdsErrorCode error)
        {
            return new ResultReadBytes(error, ReadOnlyMemory<byte>.Empty,0);
        }

        public static ResultReadBytes CreateError(AdsErrorCode error, uint invokeId)
        {
            return new ResultReadBytes(error, ReadOnlyMemory<byte>.Empty, invokeId);
        }

        public ReadOnlyMemory<byte> Data => _data;

    }
}
