// Stand-in for the maker's Logging library (not served): called members only, written from the callers.
using System;
using System.Linq;

namespace Logging.Helper
{
    /// <summary>Filter and line format shared by the file loggers.</summary>
    public static class LogHelper
    {
        /// <summary>True when the entry lies within the logger's trace level and, if it names categories, one of them.</summary>
        public static bool Accepts(ILogger logger, ILog log)
        {
            if (!LoggingManager.Passes(log.Severity, logger.TraceLevel)) return false;
            string[] categories = logger.Category ?? Array.Empty<string>();
            return categories.Length == 0 || categories.Any(c => string.Equals(c, log.Category, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>One text line: time, severity, category, message and, if any, the stack.</summary>
        public static string Format(ILog log)
        {
            string line = $"{log.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Name(log.Severity)}] {log.Category}: {log.Message}";
            return string.IsNullOrEmpty(log.Stack) ? line : line + " | " + log.Stack;
        }

        static readonly Severity[] Canonical = { Severity.Silent, Severity.Extended, Severity.Verbose, Severity.Information,
            Severity.Notice, Severity.Success, Severity.Warning, Severity.Error, Severity.UnhandledError, Severity.All };
        static readonly string[] CanonicalNames = { "Silent", "Extended", "Verbose", "Information",
            "Notice", "Success", "Warning", "Error", "UnhandledError", "All" };

        /// <summary>The first spelling of a severity (the enum holds several names for one value).</summary>
        static string Name(Severity severity)
        {
            int i = Array.IndexOf(Canonical, severity);
            return i >= 0 ? CanonicalNames[i] : severity.ToString();
        }
    }
}
