/*
 * Converts trace events from the IoT communication library into the storage provider's own trace
 * event arguments. Each of the five known severities is translated to the value of the same name.
 * The message text is passed through unchanged.
 */
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.IoT;

using PublicInternalTraceEventArgs = TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalCommunicationTraceEventArgs;
using PublicInternalTraceSeverity = TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalCommunicationTraceSeverity;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper
{
    internal static class InternalCommunicationTraceMapper
    {
        /// <summary>
        /// An extension method, so it is called as e.ToInternalTraceEventArgs() on a library trace
        /// event.
        /// </summary>
        internal static PublicInternalTraceEventArgs ToInternalTraceEventArgs(this TcIoTTraceEventArgs e)
        {
            PublicInternalTraceSeverity mappedSeverity;
            switch (e.TraceSeverity)
            {
                case TcIoTTraceEventArgs.Severity.Debug:
                    mappedSeverity = PublicInternalTraceSeverity.Debug;
                    break;

                case TcIoTTraceEventArgs.Severity.None:
                    mappedSeverity = PublicInternalTraceSeverity.None;
                    break;

                case TcIoTTraceEventArgs.Severity.Info:
                    mappedSeverity = PublicInternalTraceSeverity.Info;
                    break;

                case TcIoTTraceEventArgs.Severity.Warning:
                    mappedSeverity = PublicInternalTraceSeverity.Warning;
                    break;

                case TcIoTTraceEventArgs.Severity.Error:
                    mappedSeverity = PublicInternalTraceSeverity.Error;
                    break;

                // A severity value that none of the cases above covers falls back to Info rather
                // than failing.
                default:
                    mappedSeverity = PublicInternalTraceSeverity.Info;
                    break;
            }

            // Only the mapped severity and the message are carried over.
            return new PublicInternalTraceEventArgs(mappedSeverity, e.Message);
        }
    }
}
