using System;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper
{
    /// <summary>
    /// A trace from a transport client, later sorted by severity and filtered in
    /// HandleCommunicationTrace.
    /// </summary>
    public class InternalCommunicationTraceEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the severity of the logged trace.
        /// </summary>
        public InternalCommunicationTraceSeverity TraceSeverity { get; }

        /// <summary>
        /// Gets the trace message that is logged.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Both values are fixed at construction; Message should not be null, because the filter
        /// calls ToLower on it.
        /// </summary>
        public InternalCommunicationTraceEventArgs(InternalCommunicationTraceSeverity severity, string message)
        {
            TraceSeverity = severity;
            Message = message;
        }
    }

}
