/*
 * Maps a SourceLevels value to the closest LogLevel, turning All into Trace and Off into None.
 * Only the eight listed named values are matched exactly, so any other combination of flags throws
 * NotSupportedException.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Tracing;

public static class SourceLevelConverter
{
    /// <summary>
    /// Verbose and ActivityTracing both become Debug, so converting back cannot tell them apart.
    /// </summary>
    public static LogLevel ToLogLevel(SourceLevels eventType) => eventType switch
    {
        SourceLevels.All => LogLevel.Trace,
        SourceLevels.Off => LogLevel.None,
        SourceLevels.Critical => LogLevel.Critical,
        SourceLevels.ActivityTracing => LogLevel.Debug,
        SourceLevels.Error => LogLevel.Error,
        SourceLevels.Warning => LogLevel.Warning,
        SourceLevels.Information => LogLevel.Information,
        SourceLevels.Verbose => LogLevel.Debug,
        _ => throw new NotSupportedException(),
    };
}
