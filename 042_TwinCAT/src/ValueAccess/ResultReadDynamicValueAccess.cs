using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.ValueAccess
{
    /// <summary>
    /// Value access result for object of type <see cref="IDynamicValue"/>.
    /// </summary>
    public class ResultReadDynamicValueAccess
        : ResultReadValueAccess<IDynamicValue>
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorResult"></param>
        /// <param name="timeStamp"></param>
        /// <param name="invokeId"></param>
        public ResultReadDynamicValueAccess(IDynamicValue value, int errorResult, DateTimeOffset timeStamp, uint invokeId)
            : base(value, errorResult, timeStamp, invokeId)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultReadDynamicValueAccess(IDynamicValue value, int errorResult, uint invokeId)
            : base(value, errorResult, invokeId)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultReadDynamicValueAccess(int errorResult, uint invokeId)
            : base(errorResult, invokeId)
        {
        }
    }
}
