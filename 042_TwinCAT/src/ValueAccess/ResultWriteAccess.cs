/*
 * Result of a write, which carries no data, only an error code, invoke id and optional time stamp
 * handed to the ResultAccess base.
 */
using System;
using System.Diagnostics;

namespace TwinCAT.ValueAccess
{
    [DebuggerDisplay("ErrorCode:{ErrorCode}, TimeStamp:{TimeStamp}")]
    public class ResultWriteAccess : ResultAccess
    {
        public ResultWriteAccess(int errorResult, DateTimeOffset timeStamp, uint invokeId) : base(errorResult, timeStamp, invokeId)
        {
        }

        public ResultWriteAccess(int errorResult, uint invokeId) : base(errorResult, invokeId)
        {
        }

        public static ResultWriteAccess Empty { get => s_empty; }

        /// <summary>
        /// Shared by every Empty access, with error code -1 and invoke id 0.
        /// </summary>
        static ResultWriteAccess s_empty = new ResultWriteAccess(-1, 0);
    }
}
