namespace TwinCAT.IoT
{
    using System;
    using TwinCAT.IoT.Definition;

    /// <summary>Intern Tracing and Error Handling eventargs for events 
    /// thats raise interally.
    /// </summary>
    public class TcIoTTraceEventArgs : EventArgs, ITcIoTTraceEventArgs
    {
        /// <summary>Define Possible severity that describe the level of severity
        /// </summary>
        public enum Severity
        {
            None = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Debug = 4
        }

        private string _MessageFormat;
        private object[] _MessageParameter;
        private string _Message;

        /// <summary>
        /// Messages without a severity use None.
        /// </summary>
        public TcIoTTraceEventArgs(string msg) : this((Severity.None), msg) { }

        public TcIoTTraceEventArgs(Severity sev, string msg) : this(sev, msg, DateTime.Now) { }
        public TcIoTTraceEventArgs(Severity sev, string msg, DateTime dt) : this(sev, dt)
        {
            _Message = msg;
        }

        /// <summary>
        /// Chosen only for extra arguments. Calls with a DateTime or no third argument bind to the
        /// non-params overloads.
        /// </summary>
        public TcIoTTraceEventArgs(Severity sev, string msg, params object[] parameters) : this(sev, msg, parameters, DateTime.Now) { }

        public TcIoTTraceEventArgs(Severity sev, string message, object[] parameters, DateTime dt) : this(sev, dt)
        {
            // Null parameters mean the message is taken verbatim and never formatted.
            if (parameters == null)
            {
                _Message = message;
                return;
            }
            // Formatting is deferred until Message is read. A bad format string throws there, not
            // in the constructor.
            _MessageFormat = message;
            _MessageParameter = parameters;
        }


        /// <summary></summary>
        /// <param name="sev">Status</param>
        /// <param name="dt">Timestamp</param>
        private TcIoTTraceEventArgs(Severity sev, DateTime dt)
        {
            this.TraceSeverity = sev;
            this.Timestamp = dt;
        }

        /// <summary> Gets the message
        /// </summary>
        public string Message
        {
            get
            {
                if (_Message == null)
                {
                    // Formatted once, then cached in _Message.
                    _Message = string.Format(_MessageFormat, _MessageParameter);
                }
                return _Message;
            }
        }

        /// <summary> Gets the message status
        /// </summary>
        public Severity TraceSeverity { get; }
        /// <summary>
        /// The interface exposes the severity as its int value.
        /// </summary>
        int ITcIoTTraceEventArgs.TraceSeverity => (int)TraceSeverity;

        /// <summary> Gets the timestamp
        /// </summary>
        public DateTime Timestamp { get; }
    }
}
