using Microsoft.Extensions.Logging;

namespace TwinCAT.Tracing;

/// <summary>
/// Implements a trace around a method scope, this is similar to a TraceScope
/// but designed to trace around a method.
/// </summary>
public class MethodTrace2 : IDisposable
{
    /// <summary>
    /// Trace source to use for doing the tracing
    /// </summary>
    protected TcTraceSource2 traceSource;


    /// <summary>
    /// Constructs a new method trace
    /// </summary>
    /// <param name="source">trace source to use</param>
    /// <param name="message">Message to trace, NULL if nothing to trace</param>
    /// <param name="args">Message formatting arguments</param>
    protected MethodTrace2(TcTraceSource2 source, string? message = null, params object[] args)
        : this(source, 1, message, args)
    { }


    /// <summary>
    /// Base offset of one. The constructor adds the caller's stackLevel and each trace call adds
    /// one more, so the protected constructor ends at 2 and passes 3.
    /// </summary>
    int _stackLevel = 1;

    /// <summary>
    /// Constructs a new method trace
    /// </summary>
    /// <param name="source">trace source to use</param>
    /// <param name="message">Message to trace, NULL if nothing to trace</param>
    /// <param name="stackLevel">stacklevel, 0 is default - to use and extra level of the stack, use a value of 1</param>
    /// <param name="args">Message formatting arguments</param>
    public MethodTrace2(TcTraceSource2 source, int stackLevel, string? message = null, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(source);
        _stackLevel += stackLevel;
        this.traceSource = source;

        // The _logLevel initializer runs before this body, so this checks Trace. If it is
        // disabled, message and args stay unset, and Dispose later traces an empty message if
        // Trace is enabled by then.
        if (!source.CanLog(_logLevel))
        {
            return;
        }

        // Save the message for dispose
        _message = message;
        _args = args;

        _initialize();
    }

    private void _initialize()
    {
        if (!string.IsNullOrEmpty(_message))
        {
            // Trace the message
            traceSource.TraceCore(_logLevel, _stackLevel + 1, _message, _args);
            return;
        }

        // Trace into the method
        traceSource.TraceCore(_logLevel, _stackLevel + 1, string.Empty);
    }

    /// <summary>
    /// Dtor
    /// </summary>
    ~MethodTrace2()
    {
        Dispose(false);
    }

    LogLevel _logLevel = LogLevel.Trace;

    string? _message;
    object[] _args;
    bool _disposed;

    #region IDisposable Members

    /// <summary>
    /// Disposes the method trace
    /// </summary>
    public void Dispose()
    {
        // This guard makes repeated Dispose calls trace the exit only once.
        if (_disposed)
        {
            return;
        }

        Dispose(true);
        GC.SuppressFinalize(this);
        _disposed = true;
    }

    #endregion

    void Dispose(bool disposing)
    {
        if (disposing)
        {
            // If atracesource is available and configured to trace, trace a message
            if (traceSource != null && traceSource.CanLog(LogLevel.Trace))
            {
                // The exit is traced with the same message, arguments and level as the entry.
                if (!string.IsNullOrEmpty(_message))
                {
                    traceSource.TraceCore(_logLevel, _stackLevel + 1, _message, _args);
                }
                else
                {
                    traceSource.TraceCore(_logLevel, _stackLevel + 1, string.Empty);
                }
            }
            // Free up resources
            _message = null;
            _args = null;
        }
    }
}
