using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.IoT;

using PublicInternalTraceEventArgs = TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalCommunicationTraceEventArgs;
using PublicInternalTraceSeverity = TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalCommunicationTraceSeverity;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper
{
    /// <summary>
    /// Maps the library's trace severities onto the public internal severities one to one.
    /// </summary>
    internal static class InternalCommunicationTraceMapper
    {
        internal static PublicInternalTraceEventArgs ToInternalTraceEventArgs(TcIoTTraceEventArgs e)
        {
            PublicInternalTraceSeverity mappedSeverity;
            switch (e.TraceSeverity)
            {
                case TcIoTTraceEventArgs.Severity.DEBUG:
                    mappedSeverity = PublicInternalTraceSeverity.DEBUG;
                    break;

                case TcIoTTraceEventArgs.Severity.TRACE:
                    mappedSeverity = PublicInternalTraceSeverity.TRACE;
                    break;

                case TcIoTTraceEventArgs.Severity.INFO:
                    mappedSeverity = PublicInternalTraceSeverity.INFO;
                    break;

                case TcIoTTraceEventArgs.Severity.WARNING:
                    mappedSeverity = PublicInternalTraceSeverity.WARNING;
                    break;

                case TcIoTTraceEventArgs.Severity.ERROR:
                    mappedSeverity = PublicInternalTraceSeverity.ERROR;
                    break;

                // Any severity not listed here is reported as INFO, so no trace is dropped.
                default:
                    mappedSeverity = PublicInternalTraceSeverity.INFO;
                    break;
            }

            return new PublicInternalTraceEventArgs(mappedSeverity, e.Message);
        }
    }
}
