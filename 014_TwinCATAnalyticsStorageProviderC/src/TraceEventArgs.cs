using System;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class handles the Trace Event
    /// </summary>
    public class TraceEventArgs : EventArgs, ITcIoTTraceEventArgs
    {
        /// <summary>
        /// Holds the format string only when parameters were given; the text is then built on first
        /// read of Message.
        /// </summary>
        private string _MessageFormat;
        private object[] _MessageParameter;
        private string _Message;
        /// <summary>
        /// Creates a new Trace Event
        /// </summary>
        /// <param name="msg">Message</param>
        public TraceEventArgs(string msg)
            : this(IoTTraceSeverity.none, msg)
        {
        }

        /// <summary>
        /// Creates a new Trace Event
        /// </summary>
        /// <param name="sev">Severity</param>
        /// <param name="msg">Message</param>
        public TraceEventArgs(int sev, string msg)
            : this(sev, msg, DateTime.Now)
        {
        }

        /// <summary>
        /// Creates a new Trace Event
        /// </summary>
        /// <param name="sev">Severity</param>
        /// <param name="msg">Message</param>
        /// <param name="dt">Timestamp</param>
        public TraceEventArgs(int sev, string msg, DateTime dt)
            : this(sev, dt)
        {
            // Sets the finished text directly, so Message never formats it.
            this._Message = msg;
        }

        /// <summary>
        /// Creates a new Trace Event
        /// </summary>
        /// <param name="sev">Severity</param>
        /// <param name="msg">Message</param>
        /// <param name="parameters">Message-Parameter</param>
        public TraceEventArgs(int sev, string msg, params object[] parameters) : this(sev, msg, parameters, DateTime.Now) { }

        /// <summary>
        /// Creates a new Trace Event
        /// </summary>
        /// <param name="sev">Severity</param>
        /// <param name="message">Message</param>
        /// <param name="parameters">Message-Parameter</param>
        /// <param name="dt">Timestamp</param>
        public TraceEventArgs(int sev, string message, object[] parameters, DateTime dt)
            : this(sev, dt)
        {
            // A null parameter array means the message is already final text, not a format string,
            // so braces in it are never parsed.
            if (parameters == null)
            {
                _Message = message;
                return;
            }
            // Formatting is deferred: string.Format runs only if Message is read, so trace calls
            // that nobody reads cost no formatting.
            _MessageFormat = message;
            _MessageParameter = parameters;
        }

        /// <summary>
        /// Creates a new Trace Event using reference semantics
        /// </summary>
        /// <param name="args">TraceEventArgs</param>
        public TraceEventArgs(ITcIoTTraceEventArgs args)
        {
            // Copies the finished text, not the format and parameters, so reading args.Message
            // here may trigger its formatting once.
            TraceSeverity = args.TraceSeverity;
            this._Message = args.Message;
            Timestamp = args.Timestamp;
        }

        /// <summary>
        /// Shared base for the other constructors; it leaves both the text and the format unset for
        /// the caller to fill.
        /// </summary>
        private TraceEventArgs(int sev, DateTime dt)
        {
            TraceSeverity = sev;
            Timestamp = dt;
        }

        /// <summary>
        /// Message of the event
        /// </summary>
        public string Message
        {
            get
            {
                // The result is cached in _Message, so the format runs at most once per instance.
                // This is not synchronized: two threads may both format, with the same result.
                if (_Message == null)
                    _Message = string.Format(_MessageFormat, _MessageParameter);
                return _Message;
            }
        }

        /// <summary>
        /// Severity
        /// </summary>
        public int TraceSeverity { get; }

        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTime Timestamp { get; }
    }
}
