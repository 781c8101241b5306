/*
 * Method trace tied to the AdsModule.Trace source.
 */
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace TwinCAT.Ads.Tracing
{
    /// <summary>
    /// MethodTrace (AdsModule.Trace)
    /// </summary>
    public class MethodTrace : MethodTraceBase
    {
        /// <summary>
        /// Passes the message and its format arguments to the base class under AdsModule.Trace.
        /// </summary>
        public MethodTrace(string message, params object[] args) : base(AdsModule.Trace, message, args)
        {
        }

        public MethodTrace() : base(AdsModule.Trace)
        {
        }
    }
}
