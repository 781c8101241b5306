using Logging;
using System;

namespace TwinCAT.Analytics.StorageProvider.Logger
{
    /// <summary>
    /// Base of the ASP log entries: an ILog with a category, an optional stack and data, and a
    /// prefix that is put in front of the message.
    /// </summary>
    public class ASPLog : ILog
    {
        internal ASPLog(Severity severity, DateTime timestamp, string msg, string category, string stack, object? data = null, string prefix = "")
        {
            Severity = severity;
            Timestamp = timestamp;
            RawMessage = msg;
            Category = category;
            Stack = stack ?? "";
            Data = data;
            Prefix = prefix ?? "";
        }

        public Severity Severity { get; }

        public DateTime Timestamp { get; }

        public string Category { get; }

        public string Stack { get; }

        public object? Data { get; }

        /// <summary>The message without the prefix.</summary>
        public string RawMessage { get; }

        public string Prefix { get; }

        /// <summary>The prefix followed by the message.</summary>
        public string Message => Prefix + RawMessage;

        public override string ToString()
        {
            return $"[{Severity}] ({Timestamp.ToString("G")}.{Timestamp.ToString("fff")}) {Category} => {Message}" + (string.IsNullOrEmpty(Stack) ? "" : $" | {Stack}");
        }
    }
}
