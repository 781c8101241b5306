// Stand-in for the maker's Logging library (not served): called members only, written from the callers.
using System;

namespace Logging
{
    /// <summary>One log entry.</summary>
    public interface ILog
    {
        string Category { get; }
        DateTime Timestamp { get; }
        Severity Severity { get; }
        string Message { get; }
        string Stack { get; }
        object? Data { get; }
    }

    /// <summary>A target that LoggingManager hands the entries to.</summary>
    public interface ILogger
    {
        bool IsOpen { get; }
        string Name { get; }
        string[] Category { get; }
        Severity TraceLevel { get; set; }
        bool Open();
        bool Close();
        bool Log(ILog log);
    }
}
