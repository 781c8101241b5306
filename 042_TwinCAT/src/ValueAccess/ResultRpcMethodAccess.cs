using System;
using System.Diagnostics;

namespace TwinCAT.ValueAccess
{
    /// <summary>
    /// An marshalled result of calling an RPC method.
    /// </summary>
    [DebuggerDisplay("ReturnValue:{this.ReturnValue}, OutParameters:{this.OutParameters.Length}, ErrorResult:{this.ErrorCode}")]
    public class ResultRpcMethodAccess
        : ResultReadValueAccess
    {
        /// <summary>
        /// The return value lives in the base Value. Only the out parameters are held here.
        /// </summary>
        private object[] _outParameters;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="returnValue"></param>
        /// <param name="outParameters"></param>
        /// <param name="errorCode"></param>
        /// <param name="timeStamp"></param>
        /// <param name="invokeId"></param>
        public ResultRpcMethodAccess(object returnValue, object[] outParameters, int errorCode, DateTimeOffset timeStamp, uint invokeId)
            : base(returnValue, errorCode, timeStamp, invokeId)
        {
            // The array reference is kept as passed, so later changes to the caller's array show
            // through OutParameters.
            this._outParameters = outParameters;
        }

        /// <summary> 
        /// OutParameters.
        /// </summary>
        public object[] OutParameters => this._outParameters;

        /// <summary> 
        /// Return value.
        /// </summary>
        public object ReturnValue => this.Value;
    }
}
