/*
 * Two switch expressions translate severity in opposite directions, one arm per level. The five
 * named levels therefore round-trip unchanged, for example Success becomes USER and then Success
 * again. Any value outside those five maps to Debug in either direction.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;

/// <summary>
/// Maps between the proto/client "InternalCommunicationTraceSeverity" enum and the Logging.Severity enum.
/// </summary>
public static class InternalSeverityMapper
{
    /// <summary>
    /// ProvideMessages calls this before sending a log entry to the client. Severity.Debug and any
    /// unlisted value both become the internal Debug.
    /// </summary>
    public static InternalCommunicationTraceSeverity ToInternalSeverity(Severity sever)
        => sever switch
        {
            Severity.Notice => InternalCommunicationTraceSeverity.Notice,
            Severity.NORMAL => InternalCommunicationTraceSeverity.Info,
            Severity.Success => InternalCommunicationTraceSeverity.USER,
            Severity.Error => InternalCommunicationTraceSeverity.Error,
            Severity.Debug => InternalCommunicationTraceSeverity.Debug,
            _ => InternalCommunicationTraceSeverity.Debug
        };

    /// <summary>
    /// StorageMessageEventArgs.Severity reads through this method. Info pairs with NORMAL, so Info
    /// goes in and NORMAL comes out.
    /// </summary>
    public static Severity ToLoggingSeverity(InternalCommunicationTraceSeverity sever)
        => sever switch
        {
            InternalCommunicationTraceSeverity.Notice => Severity.Notice,
            InternalCommunicationTraceSeverity.Error => Severity.Error,
            InternalCommunicationTraceSeverity.Debug => Severity.Debug,
            InternalCommunicationTraceSeverity.Info => Severity.NORMAL,
            InternalCommunicationTraceSeverity.USER => Severity.Success,
            _ => Severity.Debug
        };
}
