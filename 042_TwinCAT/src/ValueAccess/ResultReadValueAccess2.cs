using System;
using System.Diagnostics;
using TwinCAT.Ads;

namespace TwinCAT.ValueAccess
{
    /// <summary>
    /// ResultReadValueAccess with an additional <see cref="Source"/> property.
    /// </summary>
    /// <typeparam name="I"></typeparam>
    /// <typeparam name="V"></typeparam>
    [DebuggerDisplay("Value:{this.Value}, Source:{_symbolSpecifier}, ErrorResult:{this.ErrorCode}")]
    public class ResultReadValueAccess2<I, V>
        : ResultReadValueAccess<V>
    {
        /// <summary>
        /// Set by every constructor, including the error-only one, so even a failed read still
        /// names the source it was requested for.
        /// </summary>
        private I _symbolSpecifier;

        /// <summary>
        /// Source symbol specifier.
        /// </summary>
        public I Source => this._symbolSpecifier;

        /// <summary>
        /// Creates a new object.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="value"></param>
        /// <param name="errorResult"></param>
        /// <param name="timeStamp"></param>
        /// <param name="invokeId"></param>
        public ResultReadValueAccess2(I source, V value, int errorResult, DateTimeOffset timeStamp, uint invokeId)
            : base(value, errorResult, timeStamp, invokeId)
        {
            // The source is stored as given. It is the only state this class adds to the base
            // result.
            this._symbolSpecifier = source;
        }

        /// <summary>
        /// Creates a new object.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="value"></param>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultReadValueAccess2(I source, V value, int errorResult, uint invokeId)
            : base(value, errorResult, invokeId)
        {
            this._symbolSpecifier = source;
        }

        /// <summary>
        /// Create new class
        /// </summary>
        /// <param name="source"></param>
        /// <param name="errorResult"></param>
        /// <param name="invokeId"></param>
        public ResultReadValueAccess2(I source, int errorResult, uint invokeId)
            : base(errorResult, invokeId)
        {
            // Error-only results still carry the source, so a failed result can be matched back to
            // what was requested.
            this._symbolSpecifier = source;
        }
    }
}
