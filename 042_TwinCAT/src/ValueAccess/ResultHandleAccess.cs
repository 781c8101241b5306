using System;
using System.Diagnostics;

namespace TwinCAT.ValueAccess
{
    /// <summary>
    /// Value access result for a handle.
    /// </summary>
    [DebuggerDisplay("ErrorCode:{ErrorCode}, Handle:{Handle}, TimeStamp:{TimeStamp}")]
    public class ResultHandleAccess
        : ResultAccess
    {
        /// <summary>
        /// Stays at its default of zero when built through the error-only constructor, which never
        /// assigns it.
        /// </summary>
        private uint _handle;

        /// <summary>
        /// Handle property.
        /// </summary>
        public uint Handle => this._handle;

        /// <summary>
        /// Create new class.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="errorResult"></param>
        /// <param name="timeStamp"></param>
        /// <param name="invokeId"></param>
        public ResultHandleAccess(uint handle, int errorResult, DateTimeOffset timeStamp, uint invokeId)
            : base(errorResult, timeStamp, invokeId)
        {
            // The handle is stored whatever the error code is. Check ErrorCode before treating it
            // as a valid handle.
            this._handle = handle;
        }

        /// <summary>
        /// Creates a new class
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultHandleAccess(uint handle, int errorResult, uint invokeId)
            : base(errorResult, invokeId)
        {
            // Same rule as above: a nonzero error code does not clear the handle passed in.
            this._handle = handle;
        }

        /// <summary>
        /// Creates a new class
        /// </summary>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultHandleAccess(int errorResult, uint invokeId)
            : base(errorResult, invokeId)
        {
        }
    }
}
