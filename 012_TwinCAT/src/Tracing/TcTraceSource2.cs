using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Tracing;

/// <summary>
/// Named trace source of a module. It writes to a logger of the given <see cref="ILoggerFactory"/>,
/// filtered by its own log level; without a factory nothing is written.
/// </summary>
public class TcTraceSource2
{
    readonly ILogger? _logger;
    readonly LogLevel _level;
    readonly EventId _eventId;
    readonly bool _traceMethodName;
    readonly bool _traceThreadId;

    /// <summary>
    /// Constructs a new trace source.
    /// </summary>
    /// <param name="name">Name of the source (logger category)</param>
    /// <param name="id">Source id, used as event id</param>
    /// <param name="level">Minimal level that is written</param>
    /// <param name="loggerFactory">Factory of the logger, NULL to trace nothing</param>
    /// <param name="traceMethodName">Prefixes every message with the calling method</param>
    /// <param name="traceThreadId">Prefixes every message with the managed thread id</param>
    public TcTraceSource2(string name, TraceSourceIds id, LogLevel level, ILoggerFactory? loggerFactory, bool traceMethodName = false, bool traceThreadId = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        _eventId = new EventId((int)id, name);
        _level = level;
        _logger = loggerFactory?.CreateLogger(name);
        _traceMethodName = traceMethodName;
        _traceThreadId = traceThreadId;
    }

    /// <summary>
    /// Name of the trace source.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a value indicating whether messages of the given level are written.
    /// </summary>
    public bool CanLog(LogLevel level)
    {
        return _logger != null && level != LogLevel.None && level >= _level && _logger.IsEnabled(level);
    }

    /// <summary>
    /// Traces a message; <paramref name="stackLevel"/> counts the frames above the caller of this method
    /// to reach the method that is named (when method names are traced or the message is empty).
    /// </summary>
    public void TraceCore(LogLevel level, int stackLevel, string format, params object[] args)
    {
        if (!CanLog(level)) return;
        string message = formatMessage(format, args);
        if (_traceMethodName || message.Length == 0)
        {
            message = methodName(stackLevel + 1) + ": " + message;
        }
        write(level, _eventId, message, null);
    }

    public void TraceError(string format, params object[] args) => trace(LogLevel.Error, null, format, args);
    public void TraceError(string message, Exception ex) => trace(LogLevel.Error, ex, message);
    public void TraceError(Exception ex) => trace(LogLevel.Error, ex, ex?.Message);

    public void TraceWarning(string format, params object[] args) => trace(LogLevel.Warning, null, format, args);
    public void TraceWarning(string message, Exception ex) => trace(LogLevel.Warning, ex, message);
    public void TraceWarning(Exception ex) => trace(LogLevel.Warning, ex, ex?.Message);

    public void TraceInformation(string format, params object[] args) => trace(LogLevel.Information, null, format, args);

    public void TraceVerbose(string format, params object[] args) => trace(TraceEventTypeConverter.ToLogLevel(TraceEventType.Verbose), null, format, args);

    /// <summary>
    /// Traces the start of a method of a type.
    /// </summary>
    public void TraceStart(Type type, string method, string format, params object[] args)
    {
        trace(TraceEventTypeConverter.ToLogLevel(TraceEventType.Start), null, "Start " + type?.Name + "." + method + ": " + formatMessage(format, args));
    }

    /// <summary>
    /// Traces the end of a method of a type.
    /// </summary>
    public void TraceStop(Type type, string method, string format, params object[] args)
    {
        trace(TraceEventTypeConverter.ToLogLevel(TraceEventType.Stop), null, "Stop " + type?.Name + "." + method + ": " + formatMessage(format, args));
    }

    /// <summary>
    /// Traces the start of the calling method.
    /// </summary>
    public void TraceStart()
    {
        LogLevel level = TraceEventTypeConverter.ToLogLevel(TraceEventType.Start);
        if (CanLog(level)) write(level, _eventId, "Start " + methodName(1), null);
    }

    /// <summary>
    /// Traces the end of the calling method.
    /// </summary>
    public void TraceStop()
    {
        LogLevel level = TraceEventTypeConverter.ToLogLevel(TraceEventType.Stop);
        if (CanLog(level)) write(level, _eventId, "Stop " + methodName(1), null);
    }

    /// <summary>
    /// Traces an event of the given type with its own event id.
    /// </summary>
    public void TraceEvent(TraceEventType eventType, int id, string format, params object[] args)
    {
        LogLevel level = TraceEventTypeConverter.ToLogLevel(eventType);
        if (CanLog(level)) write(level, new EventId(id, Name), formatMessage(format, args), null);
    }

    /// <summary>
    /// Traces a message prefixed with the calling method.
    /// </summary>
    public void TraceMethodInfo(LogLevel level, string format, params object[] args)
    {
        if (CanLog(level)) write(level, _eventId, methodName(1) + ": " + formatMessage(format, args), null);
    }

    /// <summary>
    /// Traces the start of the application (entry assembly, version and process id).
    /// </summary>
    public void TraceApplicationStart()
    {
        AssemblyName? entry = Assembly.GetEntryAssembly()?.GetName();
        trace(LogLevel.Information, null, "Application '{0}' (Version {1}) started, process id {2}", entry?.Name, entry?.Version, Environment.ProcessId);
    }

    void trace(LogLevel level, Exception? ex, string format, params object[] args)
    {
        if (!CanLog(level)) return;
        string message = formatMessage(format, args);
        if (_traceMethodName)
        {
            message = methodName(2) + ": " + message;
        }
        write(level, _eventId, message, ex);
    }

    void write(LogLevel level, EventId eventId, string message, Exception? ex)
    {
        if (_traceThreadId)
        {
            message = string.Format(CultureInfo.InvariantCulture, "[{0}] {1}", Environment.CurrentManagedThreadId, message);
        }
        _logger!.Log(level, eventId, message, ex, (m, e) => m);
    }

    /// <summary>
    /// Messages without arguments are taken as they are, so braces in them need no escaping.
    /// </summary>
    static string formatMessage(string format, object[] args)
    {
        if (format == null) return string.Empty;
        if (args == null || args.Length == 0) return format;
        return string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// Name of the method <paramref name="skipFrames"/> frames above the caller.
    /// </summary>
    static string methodName(int skipFrames)
    {
        MethodBase? method = new StackFrame(skipFrames + 1, false).GetMethod();
        return method == null ? string.Empty : method.DeclaringType?.Name + "." + method.Name;
    }
}
