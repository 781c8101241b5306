// Stand-in for the maker's Logging library (not served): called members only, written from the callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Logging
{
    /// <summary>
    /// Process-wide dispatcher: every entry whose severity lies within the trace level goes to
    /// each attached logger.
    /// </summary>
    public static class LoggingManager
    {
        static readonly object sync = new object();
        static readonly Dictionary<int, ILogger> loggers = new Dictionary<int, ILogger>();
        static int lastKey;

        /// <summary>Default: everything but the verbose levels.</summary>
        public static Severity TraceLevel { get; private set; } =
            Severity.Information | Severity.Notice | Severity.Success | Severity.Warning | Severity.Error | Severity.UnhandledError;

        /// <summary>Opens the logger if needed and returns its key (always &gt; 0).</summary>
        public static int AttachLogger(ILogger logger)
        {
            if (!logger.IsOpen) logger.Open();
            lock (sync)
            {
                loggers[++lastKey] = logger;
                return lastKey;
            }
        }

        public static bool DetachLogger(int key)
        {
            ILogger logger;
            lock (sync)
            {
                if (!loggers.Remove(key, out logger)) return false;
            }
            logger.Close();
            return true;
        }

        public static void DetachAll()
        {
            foreach (int key in Keys()) DetachLogger(key);
        }

        /// <summary>Closes and detaches every logger.</summary>
        public static void Close() => DetachAll();

        /// <summary>Sets the level entries must lie within; with setLoggers the attached loggers get it too.</summary>
        public static void SetTraceLevel(Severity traceLevel, bool setLoggers)
        {
            TraceLevel = traceLevel;
            if (setLoggers)
            {
                lock (sync)
                {
                    foreach (ILogger logger in loggers.Values) logger.TraceLevel = traceLevel;
                }
            }
        }

        public static void LogLine(Severity severity, string message, string stack = "", string category = "", object? data = null)
        {
            LogLine(new LogEntry(severity, message, stack, category, data));
        }

        public static void LogLine(ILog log)
        {
            if (log == null || !Passes(log.Severity, TraceLevel)) return;
            ILogger[] targets;
            lock (sync) { targets = loggers.Values.ToArray(); }
            foreach (ILogger logger in targets)
            {
                try { logger.Log(log); }
                catch { /* a failing logger must not stop the caller */ }
            }
        }

        /// <summary>Silent entries always pass (the loggers decide); others need all their flags in the level.</summary>
        internal static bool Passes(Severity severity, Severity level) => (severity & ~level) == 0;

        static int[] Keys() { lock (sync) { return loggers.Keys.ToArray(); } }

        sealed class LogEntry : ILog
        {
            public LogEntry(Severity severity, string message, string stack, string category, object? data)
            {
                Severity = severity; Message = message; Stack = stack ?? ""; Category = category ?? ""; Data = data;
                Timestamp = DateTime.Now;
            }
            public string Category { get; }
            public DateTime Timestamp { get; }
            public Severity Severity { get; }
            public string Message { get; }
            public string Stack { get; }
            public object? Data { get; }
        }
    }
}
