/*
 * Method trace tied to the AdsModule.TraceSession source, creatable only inside this assembly.
 */
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace TwinCAT.Ads.Tracing
{
    /// <summary>
    /// SessionMethodTrace (AdsModule.TraceSession)
    /// </summary>
    public class SessionMethodTrace : MethodTraceBase
    {
        /// <summary>
        /// Passes the message and its format arguments to the base class under
        /// AdsModule.TraceSession.
        /// </summary>
        internal SessionMethodTrace(string message, params object[] args) : base(AdsModule.TraceSession, message, args)
        {
        }

        internal SessionMethodTrace() : base(AdsModule.TraceSession)
        {
        }
    }
}
