using System;

namespace TwinCAT.Analytics.StorageProvider.Logger
{
    /// <summary>
    /// Logging utility class
    /// </summary>
    public static class ASPStorage_Logging
    {
        /// <summary>
        /// Write a log line with the given log level.
        /// </summary>
        /// <param name="log"></param>
        public static void LogLine(Logging.ILog log)
        {
            // Both overloads hand the entry straight to the shared logging manager; this class
            // adds no filtering or buffering of its own.
            Logging.LoggingManager.LogLine(log);
        }

        /// <summary>
        /// Write a log line with the given log level.
        /// </summary>
        /// <param name="log"></param>
        public static void LogLine(ASPStorage_Log log)
        {
            Logging.LoggingManager.LogLine(log);
        }

        /// <summary>
        /// Write a log line with the log level "Error".
        /// </summary>
        /// <param name="msg">Log message</param>
        public static void LogError(string msg, string stack = "")
        {
            // An empty stack is passed through as is, so error entries always carry a stack
            // string, possibly empty.
            Logging.LoggingManager.LogLine(new ASPStorage_ErrorLog(msg, stack));
        }

        /// <summary>
        /// Write a log line with the log level "Warning".
        /// </summary>
        /// <param name="msg">Log message</param>
        public static void LogWarning(string msg)
        {
            Logging.LoggingManager.LogLine(new ASPStorage_WarningLog(msg));
        }

        /// <summary>
        /// Write a log line with the log level "Info".
        /// </summary>
        /// <param name="msg">Log message</param>
        public static void LogInfo(string msg)
        {
            Logging.LoggingManager.LogLine(new ASPStorage_InfoLog(msg));
        }

        /// <summary>
        /// Write a log line with the log level "Debug".
        /// </summary>
        /// <param name="msg">Log message</param>
        public static void LogDebug(string msg, string stack = "")
        {
            // Debug entries take the same optional stack as errors; other levels always get an
            // empty stack.
            Logging.LoggingManager.LogLine(new ASPStorage_DebugLog(msg, stack));
        }
    }

    /// <summary>
    /// Debug log message
    /// </summary>
    public class ASPStorage_DebugLog : ASPStorage_Log
    {
        /// <summary>
        /// Create a debug log message with given message.
        /// </summary>
        /// <param name="msg">Log message</param>
        public ASPStorage_DebugLog(string msg) : base(Logging.Severity.Debug, msg)
        {
        }

        /// <summary>
        /// Create a debug log message with given message and stack.
        /// </summary>
        /// <param name="msg">Log message</param>
        /// <param name="stack">Log stack</param>
        public ASPStorage_DebugLog(string msg, string stack) : base(Logging.Severity.Debug, msg, stack, null)
        {
        }
    }

    /// <summary>
    /// Information log message
    /// </summary>
    public class ASPStorage_InfoLog : ASPStorage_Log
    {
        /// <summary>
        /// Create a information log message with given message.
        /// </summary>
        /// <param name="msg">Log message</param>
        public ASPStorage_InfoLog(string msg) : base(Logging.Severity.Info, msg)
        {
        }
    }

    /// <summary>
    /// Warning log message
    /// </summary>
    public class ASPStorage_WarningLog : ASPStorage_Log
    {
        /// <summary>
        /// Create a warning log message with given message.
        /// </summary>
        /// <param name="msg">Log message</param>
        public ASPStorage_WarningLog(string msg) : base(Logging.Severity.Warning, msg)
        {
        }
    }

    /// <summary>
    /// Error log message
    /// </summary>
    public class ASPStorage_ErrorLog : ASPStorage_Log
    {
        /// <summary>
        /// Create a error log message with given message.
        /// </summary>
        /// <param name="msg">Log message</param>
        public ASPStorage_ErrorLog(string msg) : base(Logging.Severity.Error, msg)
        {
        }

        /// <summary>
        /// Create a error log message with given message and stack.
        /// </summary>
        /// <param name="msg">Log message</param>
        /// <param name="stack">Log stack</param>
        public ASPStorage_ErrorLog(string msg, string stack) : base(Logging.Severity.Error, msg, stack, null)
        {
        }
    }

    /// <summary>
    /// Log message
    /// </summary>
    public class ASPStorage_Log : Logging.ILog
    {
        /// <summary>
        /// Internal constructor for log message classes.
        /// </summary>
        /// <param name="severity">Log severity level</param>
        /// <param name="msg">Log message</param>
        internal ASPStorage_Log(Logging.Severity severity, string msg) : this(severity, msg, "", null)
        {
        }

        /// <summary>
        /// Internal constructor for log message classes.
        /// </summary>
        /// <param name="severity">Log severity level</param>
        /// <param name="msg">Log message</param>
        /// <param name="stack">Log stack</param>
        /// <param name="data">Data</param>
        internal ASPStorage_Log(Logging.Severity severity, string msg, string stack, object data)
        {
            // Every log from this class is tagged with the fixed category "ASP_Storage", and the
            // timestamp is local time taken at construction, not at the time of writing.
            Severity = severity;
            Timestamp = DateTime.Now;
            Message = msg;
            Category = "ASP_Storage";
            Stack = stack;
            Data = data;
        }

        /// <summary>
        /// Returns the severity of the log message.
        /// </summary>
        public Logging.Severity Severity { get; }

        /// <summary>
        /// Returns the timestamp of the log message.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Returns the message of the log message.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Returns the category of the log message.
        /// </summary>
        public string Category { get; }

        /// <summary>
        /// Returns the stack of the log message.
        /// </summary>
        public string Stack { get; }

        /// <summary>
        /// Data
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Overrides function ToString().
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The timestamp is written in the general date/time pattern followed by a literal dot
            // and milliseconds, so entries carry millisecond resolution.
            return $"[{Severity}] ({Timestamp.ToString("G")}.{Timestamp.ToString("fff")}) {Category} => {Message} | {Stack}";
        }
    }
}
