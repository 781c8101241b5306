using System;
using System.Collections.Generic;
using TwinCAT.TypeSystem;

namespace TwinCAT.ValueAccess
{
    /// <summary>
    /// Value access result for a raw memory read (raw buffer and sparse symbol memory).
    /// </summary>
    public class ResultReadRawAccess2
        : ResultReadValueAccess<(ReadOnlyMemory<byte> rawBuffer, IDictionary<ISymbol, ReadOnlyMemory<byte>> sparseMemory)?>
    {
        /// <summary>
        /// Returns an empty valud.
        /// </summary>
        public static ResultReadRawAccess2 Empty => s_empty;

        /// <summary>
        /// Static instance on empty.
        /// </summary>
        private static ResultReadRawAccess2 s_empty = new ResultReadRawAccess2(null, -1, 0);

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorResult"></param>
        /// <param name="timeStamp"></param>
        /// <param name="invokeId"></param>
        public ResultReadRawAccess2((ReadOnlyMemory<byte> rawBuffer, IDictionary<ISymbol, ReadOnlyMemory<byte>> sparseMemory)? value, int errorResult, DateTimeOffset timeStamp, uint invokeId)
            : base(value, errorResult, timeStamp, invokeId)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultReadRawAccess2((ReadOnlyMemory<byte> rawBuffer, IDictionary<ISymbol, ReadOnlyMemory<byte>> sparseMemory)? value, int errorResult, uint invokeId)
            : base(value, errorResult, invokeId)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultReadRawAccess2(int errorResult, uint invokeId)
            : base(errorResult, invokeId)
        {
        }
    }
}
