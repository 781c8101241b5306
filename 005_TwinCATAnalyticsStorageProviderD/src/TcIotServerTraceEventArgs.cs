/*
 * Event data for one MQTTnet trace entry: its mapped Severity and formatted message, both fixed at
 * construction.
 */
using Logging;
using System;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    public class TcIotServerTraceEventArgs : EventArgs
    {
        internal TcIotServerTraceEventArgs (Severity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public Severity Severity { get; }

        public string Message { get; }
    }

}
