using System;

namespace TwinCAT.ValueAccess
{
    /// <summary>
    /// A (managed) value access result for a default underlying object.
    /// </summary>
    public class ResultReadValueAccess
        : ResultReadValueAccess<object>
    {
        /// <summary>
        /// Create new class.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorCode"></param>
        /// <param name="timeStamp"></param>
        /// <param name="invokeId"></param>
        public ResultReadValueAccess(object value, int errorCode, DateTimeOffset timeStamp, uint invokeId)
            : base(value, errorCode, timeStamp, invokeId)
        {
        }

        /// <summary>
        /// Create new class
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorCode"></param>
        /// <param name="invokeId"></param>
        public ResultReadValueAccess(object value, int errorCode, uint invokeId)
            : base(value, errorCode, invokeId)
        {
        }

        /// <summary>
        /// Create new class
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="invokeId"></param>
        public ResultReadValueAccess(int errorCode, uint invokeId)
            : base(errorCode, invokeId)
        {
        }
    }
}
