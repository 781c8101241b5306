/*
 * Result of a combined ADS read-write call that carries the returned bytes. Static factories build
 * success results holding the data, or error results with empty data, each with an optional invoke
 * id, while Empty hands out one cached instance.
 */
using System;

namespace TwinCAT.Ads
{
    public class ResultReadWriteBytes : ResultReadBytes
    {
        public ResultReadWriteBytes(AdsErrorCode errorCode, ReadOnlyMemory<byte> data, uint invokeId) : base(errorCode, data, invokeId)
        {
        }

        private static ResultReadWriteBytes s_empty = new(AdsErrorCode.None, ReadOnlyMemory<byte>.Empty, 0);
        /// <summary>
        /// The new modifier hides the base Empty, so callers receive this derived type.
        /// </summary>
        public static new ResultReadWriteBytes Empty => s_empty;

        public static new ResultReadWriteBytes CreateSuccess(ReadOnlyMemory<byte> data)
        {
            // Without an explicit invoke id, the result records 0.
            return new(AdsErrorCode.NoError, data, 0);
        }

        public static new ResultReadWriteBytes CreateSuccess(ReadOnlyMemory<byte> data, uint invokeId)
        {
            return new(AdsErrorCode.NoError, data, invokeId);
        }

        public static new ResultReadWriteBytes CreateError(AdsErrorCode errorCode)
        {
            return new(errorCode, ReadOnlyMemory<byte>.Empty, 0);
        }

        public static new ResultReadWriteBytes CreateError(AdsErrorCode errorCode, uint invokeId)
        {
            return new(errorCode, ReadOnlyMemory<byte>.Empty, invokeId);
        }
    }
}
