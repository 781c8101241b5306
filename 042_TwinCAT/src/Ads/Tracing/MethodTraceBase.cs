using System;
using System.Diagnostics;

namespace TwinCAT.Ads.Tracing
{
    /// <summary>
    /// Traces the begin of a method when created and its end when disposed (use in a using block).
    /// </summary>
    public class MethodTraceBase : IDisposable
    {
        private readonly TraceSource _source;
        private readonly string _message;
        private bool _disposed;

        protected MethodTraceBase(TraceSource source, string message, params object[] args)
        {
            _source = source;
            _message = args is { Length: > 0 } ? string.Format(message, args) : message;
            _source.TraceEvent(TraceEventType.Start, 0, _message);
        }

        protected MethodTraceBase(TraceSource source) : this(source, new StackFrame(2).GetMethod()?.Name ?? string.Empty)
        {
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _source.TraceEvent(TraceEventType.Stop, 0, _message);
            }
        }
    }
}
