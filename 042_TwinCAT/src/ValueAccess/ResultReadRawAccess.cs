/*
 * Wraps the raw bytes of a read with its error code, invoke id and optional time stamp, passing
 * them all to the generic read-result base.
 */
using System;

namespace TwinCAT.ValueAccess
{
    public class ResultReadRawAccess : ResultReadValueAccess<ReadOnlyMemory<byte>>
    {
        public ResultReadRawAccess(ReadOnlyMemory<byte> value, int errorResult, DateTimeOffset timeStamp, uint invokeId) : base(value, errorResult, timeStamp, invokeId)
        {
        }

        public ResultReadRawAccess(ReadOnlyMemory<byte> value, int errorResult, uint invokeId) : base(value, errorResult, invokeId)
        {
        }

        public ResultReadRawAccess(int errorResult, uint invokeId) : base(errorResult, invokeId)
        {
        }

        public static ResultReadRawAccess Empty { get => s_empty; }

        /// <summary>
        /// One shared instance, so every Empty access returns the same object, holding no bytes,
        /// error code -1 and invoke id 0.
        /// </summary>
        static ResultReadRawAccess s_empty = new ResultReadRawAccess(Memory<byte>.Empty, -1, 0);
    }
}
