/*
 * Maps a TraceEventType to a LogLevel, keeping the severities from Critical to Information and
 * folding verbose and activity events into Debug.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Tracing;

/// <summary>
/// Start, Stop, Suspend, Resume and Transfer all become Debug, and no input yields Trace or None. A
/// value outside the listed members throws NotSupportedException.
/// </summary>
public static class TraceEventTypeConverter
{
    /// <summary>
    /// Converts a <see cref="TraceEventType"/> to a <see cref="LogLevel"/>.
    /// </summary>
    public static LogLevel ToLogLevel(TraceEventType eventType) => eventType switch
    {
        TraceEventType.Critical => LogLevel.Critical,
        TraceEventType.Error => LogLevel.Error,
        TraceEventType.Warning => LogLevel.Warning,
        TraceEventType.Information => LogLevel.Information,
        TraceEventType.Verbose => LogLevel.Debug,
        TraceEventType.Resume => LogLevel.Debug,
        TraceEventType.Stop => LogLevel.Debug,
        TraceEventType.Suspend => LogLevel.Debug,
        TraceEventType.Start => LogLevel.Debug,
        TraceEventType.Transfer => LogLevel.Debug,
        _ => throw new NotSupportedException(),
    };
}
