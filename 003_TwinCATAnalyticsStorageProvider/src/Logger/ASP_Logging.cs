/*
 * Wraps a shared static LoggingManager behind one helper per component and severity, and defines
 * the log entry classes those helpers build. Start attaches a binary ring-buffer logger and raises
 * the trace level, and Stop detaches every logger. Each Log* helper builds an entry, stamped with
 * local time when it is built, and passes it to LoggingManager.LogLine. The entry classes form one
 * branch per component, with four severity subclasses per branch, and each base class fixes the
 * category string. InternalLog exposes a logged entry's fields and maps its severity onto
 * MessageSeverity. GetThreadPoolStatus and GetGcStatus only build a one-line runtime snapshot and
 * log nothing themselves.
 */
using Logging;
using Logging.Logger;
using System;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Logger
{
    using System.Threading;
    using static System.Threading.ThreadPool;
    using System.Runtime;
    using System;


    public static class ASP_Logging
    {

        /// <summary>
        /// Builds its result from the static ThreadPool calls imported at namespace level and
        /// always appends GetGcStatus. Worker and IO counts show as available/max with min in
        /// brackets, for example "Worker=30/32 (min=4)".
        /// </summary>
        public static string GetThreadPoolStatus()
        {
            GetAvailableThreads(out int workerAvail, out int ioAvail);
            GetMinThreads(out int workerMin, out int ioMin);
            GetMaxThreads(out int workerMax, out int ioMax);

            return $"ThreadPool Worker={workerAvail}/{workerMax} (min={workerMin}), " +
                   $"IO={ioAvail}/{ioMax} (min={ioMin}). " + GetGcStatus();
        }

        public static string GetGcStatus()
        {
            int gen0 = GC.CollectionCount(0);
            int gen1 = GC.CollectionCount(1);
            int gen2 = GC.CollectionCount(2);

            // GetTotalMemory(false) reports the current heap estimate without forcing a
            // collection. Integer division by 1,048,576 truncates to whole MiB, so 5,767,168 bytes
            // is reported as 5 and anything under 1 MiB as 0.
            long total = GC.GetTotalMemory(false) / (1024 * 1024);
            string mode = GCSettings.IsServerGC ? "Server" : "Workstation";
            GCLatencyMode latency = GCSettings.LatencyMode;
            // The pause total is formatted with F0, so fractional milliseconds are rounded to a
            // whole number in the text.
            double pause = GC.GetTotalPauseDuration().TotalMilliseconds;

            return $"GC Gen0/1/2={gen0}/{gen1}/{gen2}, HeapMB={total}, Mode={mode}, Latency={latency}, PauseTotal={pause:F0}ms";
        }

        #region Init
        /// <summary>
        /// Two flags act separately: a file logger is attached only when logPath is non-null and
        /// debugLog is true. The trace level is raised whenever debugLog is true, even when logPath
        /// is null and no ring buffer is attached. The eventLog parameter is not read here.
        /// </summary>
        public static void Start(string logPath, bool debugLog, bool eventLog = false , string fileName = "TcAlyStorageProvider_LOG.log") {
            if (logPath != null && debugLog)
            {
                // The size arguments are passed through unchanged, and 1 * 1024 * 1024 / 1024
                // evaluates to 1024. Each call to Start with both conditions met attaches one more
                // ring buffer, because nothing here checks for an earlier one.
                Logging.ILogger ringbuffer = new Logging.Logger.Logger_BinaryRingbuffer(logPath, fileName, false, 102400000L, 1 * 1024 * 1024 / 1024);
                LoggingManager.AttachLogger(ringbuffer);
            }
            if (debugLog) LoggingManager.SetTraceLevel(Severity.All, true);
        }
        /// <summary>
        /// DetachAll removes every logger attached to LoggingManager, including loggers attached
        /// outside Start, so logging after Stop reaches no logger until one is attached again.
        /// </summary>
        public static void Stop() { LoggingManager.DetachAll(); }
        #endregion

        #region RawLog

        /// <summary>
        /// These three overloads let callers pass an entry they built themselves. No severity or
        /// category is added here.
        /// </summary>
        public static void LogLine(ILog log) { LoggingManager.LogLine(log); }
        public static void LogLine(ASPServer_Log log) { LoggingManager.LogLine(log); }
        public static void LogLine(ASPService_Log log) { LoggingManager.LogLine(log); }
        #endregion

        #region Server
        public static void LogServerOK(string msg) { LoggingManager.LogLine(new ASPServer_Log(Severity.Success, msg)); }
        /// <summary>
        /// Server and service errors, and only those, are also written to standard error, and the
        /// console write comes before the logger call.
        /// </summary>
        public static void LogServerError(string msg, string stack = "")
        {
            WriteErrorToConsole("Server", msg, stack);
            LoggingManager.LogLine(new ASPServer_ErrorLog(msg, stack));
        }
        public static void LogServerWarning(string msg) { LoggingManager.LogLine(new ASPServer_WarningLog(msg)); }
        public static void LogServerInfo(string msg) { LoggingManager.LogLine(new ASPServer_InfoLog(msg)); }
        /// <summary>
        /// Debug entries carry Severity.All as their severity, and InternalLog.Severity later shows
        /// Severity.All as Information.
        /// </summary>
        public static void LogServerDebug(string msg, string stack = "") { LoggingManager.LogLine(new ASPServer_DebugLog(msg, stack)); }

        #endregion

        #region Service
        public static void LogServiceError(string msg, string stack = "")
        {
            WriteErrorToConsole("Service", msg, stack);
            LoggingManager.LogLine(new ASPService_ErrorLog(msg, stack));
        }
        /// <summary>
        /// Catching every exception matters here because this runs before LoggingManager.LogLine. A
        /// console that throws would otherwise stop the error from reaching the logger. When stack
        /// is null or empty only the single line is written. Otherwise the stack follows on the
        /// next line.
        /// </summary>
        private static void WriteErrorToConsole(string source, string msg, string stack)
        {
            try
            {
                if (string.IsNullOrEmpty(stack))
                    Console.Error.WriteLine($"[{source}] ERROR: {msg}");
                else
                    Console.Error.WriteLine($"[{source}] ERROR: {msg}{Environment.NewLine}{stack}");
            }
            catch { /* ignore console write failures */ }
        }
        public static void LogServiceWarning(string msg) { LoggingManager.LogLine(new ASPService_WarningLog(msg)); }
        public static void LogServiceInfo(string msg) { LoggingManager.LogLine(new ASPService_InfoLog(msg)); }
        public static void LogServiceDebug(string msg, string stack = "") { LoggingManager.LogLine(new ASPService_DebugLog(msg, stack)); }

        #endregion

        #region RuleEngine
        /// <summary>
        /// Rule engine entries use the category "ASP_RuleEngine" and are not echoed to the console,
        /// even on error.
        /// </summary>
        public static void LogRuleEngineOK(string msg) { LoggingManager.LogLine(new RuleEngine_Log(Severity.Success, msg)); }
        public static void LogRuleEngineError(string msg, string stack = "") { LoggingManager.LogLine(new RuleEngine_ErrorLog(msg, stack)); }
        public static void LogRuleEngineWarning(string msg) { LoggingManager.LogLine(new RuleEngine_WarningLog(msg)); }
        public static void LogRuleEngineInfo(string msg) { LoggingManager.LogLine(new RuleEngine_InfoLog(msg)); }
        public static void LogRuleEngineDebug(string msg, string stack = "") { LoggingManager.LogLine(new RuleEngine_DebugLog(msg, stack)); }
        #endregion

        #region Storage

        /// <summary>
        /// Storage helpers carry an optional prefix into the entry. InternalLog.Message later
        /// returns the raw message without it.
        /// </summary>
        public static void LogStorageOK(string msg, string prefix = "") { LoggingManager.LogLine(new ASPStorage_Log(Severity.Success, msg, prefix)); }
        public static void LogStorageError(string msg, string stack = "", string prefix = "") { LoggingManager.LogLine(new ASPStorage_ErrorLog(msg, stack, prefix)); }
        public static void LogStorageWarning(string msg, string prefix = "") { LoggingManager.LogLine(new ASPStorage_WarningLog(msg, prefix)); }
        public static void LogStorageInfo(string msg, string prefix = "") { LoggingManager.LogLine(new ASPStorage_InfoLog(msg, prefix)); }
        /// <summary>
        /// An empty or null stack picks the two-string DebugLog constructor, and any other stack
        /// picks the three-string one. Both constructors receive the prefix.
        /// </summary>
        public static void LogStorageDebug(string msg, string stack = "", string prefix = "")
        {
            if (string.IsNullOrEmpty(stack))
                LoggingManager.LogLine(new ASPStorage_DebugLog(msg, prefix));
            else
                LoggingManager.LogLine(new ASPStorage_DebugLog(msg, stack, prefix));
        }

        #endregion

        #region Storage Specific

        /// <summary>
        /// Storage-specific entries get the category "ASP_Storage - {storageGuid}" and a data tuple
        /// of (storageGuid, storageName, iD). These fixed-severity helpers leave iD at 0.
        /// </summary>
        public static void LogStorageSpecificOK(string msg, Guid storageGuid, string storageName) { LoggingManager.LogLine(new ASPStorageSpecific_Log(Severity.Success, storageGuid, storageName, msg)); }
        public static void LogStorageSpecificError(string msg, Guid storageGuid, string storageName, string stack = "") { LoggingManager.LogLine(new ASPStorageSpecific_ErrorLog(msg, storageGuid, storageName, stack)); }
        public static void LogStorageSpecificWarning(string msg, Guid storageGuid, string storageName = "") { LoggingManager.LogLine(new ASPStorageSpecific_WarningLog(msg, storageGuid, storageName)); }
        public static void LogStorageSpecificInfo(string msg, Guid storageGuid, string storageName) { LoggingManager.LogLine(new ASPStorageSpecific_InfoLog(msg, storageGuid, storageName)); }
        public static void LogStorageSpecificDebug(string msg, Guid storageGuid, string storageName, string stack = "") { LoggingManager.LogLine(new ASPStorageSpecific_DebugLog(msg, storageGuid, storageName, stack)); }

        /// <summary>
        /// Lets the caller choose the severity and set a non-zero iD, which goes into the entry's
        /// data tuple and not into the message.
        /// </summary>
        public static void LogStorageSpecific(Severity severity, string msg, Guid storageGuid, string storageName, long iD, string stack = "") { LoggingManager.LogLine(new ASPStorageSpecific_Log(severity, storageGuid, storageName, msg, stack, iD)); }
        #endregion

        #region Cleanup Specific

        /// <summary>
        /// The targetDisplay argument decides how ASPCleanup_Log prefixes the message. It is passed
        /// by name because iD sits before it in the base constructor.
        /// </summary>
        public static void LogCleanupSpecificOK(string msg, Guid storageGuid, Guid cleanupGuid, string storageName = "", string targetDisplay = null) { LoggingManager.LogLine(new ASPCleanup_Log(Severity.Success, storageGuid, cleanupGuid, storageName, msg, targetDisplay: targetDisplay)); }
        public static void LogCleanupSpecificError(string msg, Guid storageGuid, Guid cleanupGuid, string storageName = "", string stack = "", string targetDisplay = null) { LoggingManager.LogLine(new ASPCleanup_ErrorLog(msg, storageGuid, cleanupGuid, storageName, stack, targetDisplay)); }
        public static void LogCleanupSpecificWarning(string msg, Guid storageGuid, Guid cleanupGuid, string storageName = "", string targetDisplay = null) { LoggingManager.LogLine(new ASPCleanup_WarningLog(msg, storageGuid, cleanupGuid, storageName, targetDisplay)); }
        public static void LogCleanupSpecificInfo(string msg, Guid storageGuid, Guid cleanupGuid, string storageName = "", string targetDisplay = null) { LoggingManager.LogLine(new ASPCleanup_InfoLog(msg, storageGuid, cleanupGuid, storageName, targetDisplay)); }
        public static void LogCleanupSpecificDebug(string msg, Guid storageGuid, Guid cleanupGuid, string storageName = "", string stack = "", string targetDisplay = null) { LoggingManager.LogLine(new ASPCleanup_DebugLog(msg, storageGuid, cleanupGuid, storageName, stack, targetDisplay)); }

        /// <summary>
        /// The only cleanup helper that sets iD. All the others leave it at 0.
        /// </summary>
        public static void LogCleanupSpecific(Severity severity, string msg, Guid storageGuid, Guid cleanupGuid, string storageName, long iD, string stack = "", string targetDisplay = null) { LoggingManager.LogLine(new ASPCleanup_Log(severity, storageGuid, cleanupGuid, storageName, msg, stack, iD, targetDisplay)); }

        #endregion

        #region Distributor
        /// <summary>
        /// Distributor helpers have no Success variant and do not echo errors to the console.
        /// </summary>
        public static void LogDistributorError(string msg) { LoggingManager.LogLine(new ASPDistributor_ErrorLog(msg)); }
        public static void LogDistributorWarning(string msg) { LoggingManager.LogLine(new ASPDistributor_WarningLog(msg)); }
        public static void LogDistributorInfo(string msg) { LoggingManager.LogLine(new ASPDistributor_InfoLog(msg)); }
        public static void LogDistributorDebug(string msg, string stack = "") { LoggingManager.LogLine(new ASPDistributor_DebugLog(msg, stack)); }
        #endregion

    }

    #region Log Classes
    /// <summary>
    /// Each component has one branch: a _Log base that fixes the category, and Debug, Info, Warning
    /// and Error subclasses that fix the severity. Their internal constructors mean entries of
    /// these branches are built inside this assembly.
    /// </summary>
    public class ASPServer_DebugLog : ASPServer_Log
    {
        /// <summary>
        /// The debug and error variants accept a stack. Info and warning entries always go to the
        /// base with an empty stack.
        /// </summary>
        internal ASPServer_DebugLog(string msg, string stack = "") : base(Severity.All, msg, stack) { }
    }
    public class ASPServer_InfoLog : ASPServer_Log
    {
        internal ASPServer_InfoLog(string msg) : base(Severity.Information, msg) { }
    }
    public class ASPServer_WarningLog : ASPServer_Log
    {
        internal ASPServer_WarningLog(string msg) : base(Severity.Warning, msg) { }
    }
    public class ASPServer_ErrorLog : ASPServer_Log
    {
        internal ASPServer_ErrorLog(string msg, string stack = "") : base(Severity.Error, msg, stack) { }
    }
    public class ASPServer_Log : ASPLog
    {
        /// <summary>
        /// The timestamp is DateTime.Now, taken when the entry is built, so it is local time. The
        /// two constructors differ only in whether stack is supplied or forced to "".
        /// </summary>
        internal ASPServer_Log(Severity severity, string msg) : base(severity, DateTime.Now, msg, "ASP_Server", "") { }
        internal ASPServer_Log(Severity severity, string msg, string stack) : base(severity, DateTime.Now, msg, "ASP_Server", stack) { }

    }



    public class ASPService_DebugLog : ASPService_Log
    {
        internal ASPService_DebugLog(string msg, string stack = "") : base(Severity.All, msg, stack) { }
    }
    public class ASPService_InfoLog : ASPService_Log
    {
        internal ASPService_InfoLog(string msg) : base(Severity.Information, msg) { }
    }
    public class ASPService_WarningLog : ASPService_Log
    {
        internal ASPService_WarningLog(string msg) : base(Severity.Warning, msg) { }
    }
    public class ASPService_ErrorLog : ASPService_Log
    {
        internal ASPService_ErrorLog(string msg, string stack = "") : base(Severity.Error, msg, stack) { }
    }
    public class ASPService_Log : ASPLog
    {
        /// <summary>
        /// Same pattern as the server branch, with the category "ASP_Service".
        /// </summary>
        internal ASPService_Log(Severity severity, string msg) : base(severity, DateTime.Now, msg, "ASP_Service", "") { }
        internal ASPService_Log(Severity severity, string msg, string stack) : base(severity, DateTime.Now, msg, "ASP_Service", stack) { }

    }

    public class ASPDistributor_DebugLog : ASPDistributor_Log
    {
        internal ASPDistributor_DebugLog(string msg, string stack = "") : base(Severity.All, msg, stack) { }
    }
    public class ASPDistributor_InfoLog : ASPDistributor_Log
    {
        internal ASPDistributor_InfoLog(string msg) : base(Severity.Information, msg) { }
    }
    public class ASPDistributor_WarningLog : ASPDistributor_Log
    {
        internal ASPDistributor_WarningLog(string msg) : base(Severity.Warning, msg) { }
    }
    public class ASPDistributor_ErrorLog : ASPDistributor_Log
    {
        internal ASPDistributor_ErrorLog(string msg, string stack = "") : base(Severity.Error, msg, stack) { }
    }
    public class ASPDistributor_Log : ASPLog
    {
        /// <summary>
        /// Same pattern, with the category "ASP_Distributor".
        /// </summary>
        internal ASPDistributor_Log(Severity severity, string msg) : base(severity, DateTime.Now, msg, "ASP_Distributor", "") { }
        internal ASPDistributor_Log(Severity severity, string msg, string stack) : base(severity, DateTime.Now, msg, "ASP_Distributor", stack) { }

    }


    public class RuleEngine_DebugLog : RuleEngine_Log
    {
        internal RuleEngine_DebugLog(string msg, string stack = "") : base(Severity.All, msg, stack) { }
    }
    public class RuleEngine_InfoLog : RuleEngine_Log
    {
        internal RuleEngine_InfoLog(string msg) : base(Severity.Information, msg) { }
    }
    public class RuleEngine_WarningLog : RuleEngine_Log
    {
        internal RuleEngine_WarningLog(string msg) : base(Severity.Warning, msg) { }
    }
    public class RuleEngine_ErrorLog : RuleEngine_Log
    {
        internal RuleEngine_ErrorLog(string msg, string stack = "") : base(Severity.Error, msg, stack) { }
    }
    public class RuleEngine_Log : ASPLog
    {
        /// <summary>
        /// Same pattern, with the category "ASP_RuleEngine".
        /// </summary>
        internal RuleEngine_Log(Severity severity, string msg) : base(severity, DateTime.Now, msg, "ASP_RuleEngine", "") { }
        internal RuleEngine_Log(Severity severity, string msg, string stack) : base(severity, DateTime.Now, msg, "ASP_RuleEngine", stack) { }

    }


    public partial class ASPStorage_DebugLog : ASPStorage_Log
    {
        /// <summary>
        /// Unlike the other branches, these constructors are public and some classes are partial,
        /// so more constructors can exist beside the ones shown.
        /// </summary>
        public ASPStorage_DebugLog(string msg, string prefix = "") : base(Severity.All, msg, prefix) { }
    }
    public class ASPStorage_InfoLog : ASPStorage_Log
    {
        public ASPStorage_InfoLog(string msg, string prefix = "") : base(Severity.Information, msg, prefix) { }
    }
    public class ASPStorage_WarningLog : ASPStorage_Log
    {
        public ASPStorage_WarningLog(string msg, string prefix = "") : base(Severity.Warning, msg, prefix) { }
    }
    public partial class ASPStorage_ErrorLog : ASPStorage_Log
    {
        public ASPStorage_ErrorLog(string msg, string prefix = "") : base(Severity.Error, msg, prefix) { }
    }
    public partial class ASPStorage_Log : ASPLog
    {

        /// <summary>
        /// A default time is replaced with DateTime.Now, so callers can pass an explicit time such
        /// as one taken from elsewhere. A default storageGuid gives the plain category
        /// "ASP_Storage", and any other guid gives "ASP_Storage - {guid}". Data and prefix are
        /// passed on to ASPLog as they are.
        /// </summary>
        internal ASPStorage_Log(Severity severity, string msg, string stack, Guid storageGuid = default, DateTime time = default, object? data = null, string prefix = "") : base(severity, time == default ? DateTime.Now : time, msg, $"ASP_Storage{(storageGuid == default ? "" : $" - {storageGuid}")}", stack, data, prefix) { }

    }

    /// <summary>
    ///  Storagespecific Logging Handling
    /// </summary>
    public class ASPStorageSpecific_DebugLog : ASPStorageSpecific_Log
    {
        /// <summary>
        /// The overload without stack passes no stack on, so the base chain fills in "".
        /// </summary>
        public ASPStorageSpecific_DebugLog(string msg, Guid storageGuid, string storageName) : base(Severity.All, storageGuid, storageName, msg) { }
        public ASPStorageSpecific_DebugLog(string msg, Guid storageGuid, string storageName, string stack) : base(Severity.All, storageGuid, storageName, msg, stack) { }
    }
    public class ASPStorageSpecific_InfoLog : ASPStorageSpecific_Log
    {
        public ASPStorageSpecific_InfoLog(string msg, Guid storageGuid, string storageName) : base(Severity.Information, storageGuid, storageName, msg) { }
    }
    public class ASPStorageSpecific_WarningLog : ASPStorageSpecific_Log
    {
        public ASPStorageSpecific_WarningLog(string msg, Guid storageGuid, string storageName) : base(Severity.Warning, storageGuid, storageName, msg) { }
    }
    public class ASPStorageSpecific_ErrorLog : ASPStorageSpecific_Log
    {
        public ASPStorageSpecific_ErrorLog(string msg, Guid storageGuid, string storageName) : base(Severity.Error, storageGuid, storageName, msg) { }
        public ASPStorageSpecific_ErrorLog(string msg, Guid storageGuid, string storageName, string stack) : base(Severity.Error, storageGuid, storageName, msg, stack) { }
    }
    public class ASPStorageSpecific_Log : ASPStorage_Log
    {
        /// <summary>
        /// Chains to the full constructor with an empty stack, so both paths build the same data
        /// shape.
        /// </summary>
        internal ASPStorageSpecific_Log(Severity severity, Guid storageGuid, string storageName, string msg, long iD = 0) : this(severity, storageGuid, storageName, msg, "", iD) { }
        /// <summary>
        /// The data tuple (storageGuid, storageName, iD) is the only place the storage name and id
        /// are kept. The category carries only the guid.
        /// </summary>
        internal ASPStorageSpecific_Log(Severity severity, Guid storageGuid, string storageName, string msg, string stack, long iD = 0) : base(severity, msg, stack, storageGuid, DateTime.Now, (storageGuid, storageName, iD)) { }

    }



    public class ASPCleanup_DebugLog : ASPCleanup_Log
    {
        public ASPCleanup_DebugLog(string msg, Guid storageGuid, Guid cleanupGuid, string storageName, string stack = "", string targetDisplay = null) : base(Severity.All, storageGuid, cleanupGuid, storageName, msg, stack, targetDisplay: targetDisplay) { }
    }
    public class ASPCleanup_InfoLog : ASPCleanup_Log
    {
        public ASPCleanup_InfoLog(string msg, Guid storageGuid, Guid cleanupGuid, string storageName, string targetDisplay = null) : base(Severity.Information, storageGuid, cleanupGuid, storageName, msg, targetDisplay: targetDisplay) { }
    }
    public class ASPCleanup_WarningLog : ASPCleanup_Log
    {
        public ASPCleanup_WarningLog(string msg, Guid storageGuid, Guid cleanupGuid, string storageName, string targetDisplay = null) : base(Severity.Warning, storageGuid, cleanupGuid, storageName, msg, targetDisplay: targetDisplay) { }
    }
    public class ASPCleanup_ErrorLog : ASPCleanup_Log
    {
        public ASPCleanup_ErrorLog(string msg, Guid storageGuid, Guid cleanupGuid, string storageName, string stack = "", string targetDisplay = null) : base(Severity.Error, storageGuid, cleanupGuid, storageName, msg, stack, targetDisplay: targetDisplay) { }
    }
    public class ASPCleanup_Log : ASPLog
    {
        /// <summary>
        /// The message is chosen in this order. A non-empty targetDisplay gives "T: msg". Otherwise
        /// a default cleanupGuid leaves msg unchanged. Otherwise the result is "Cleanup
        /// {cleanupGuid}: msg". The category follows the storage rule, "ASP_Cleanup" or
        /// "ASP_Cleanup - {storageGuid}", and the data tuple has the same shape as storage-specific
        /// entries.
        /// </summary>
        internal ASPCleanup_Log(Severity severity, Guid storageGuid, Guid cleanupGuid, string storageName, string msg, string stack = "", long iD = 0, string targetDisplay = null)
            : base(severity, DateTime.Now,
                !string.IsNullOrEmpty(targetDisplay) ? $"{targetDisplay}: {msg}" :
                cleanupGuid == default ? msg : $"Cleanup {cleanupGuid}: {msg}",
                $"ASP_Cleanup{(storageGuid == default ? "" : $" - {storageGuid}")}", stack, (storageGuid, storageName, iD)) { }
    }
    /// <summary>
    /// Kompatibilitätsklasse: Macht ILog-Felder zugänglich.
    /// </summary>
    public class InternalLog
    {
        /// <summary>
        /// The wrapped entry is kept by reference, and every property reads from it on each access
        /// rather than copying values when InternalLog is built.
        /// </summary>
        private ILog _log;

        internal InternalLog(ILog log) { this._log = log; }

        /// <summary>The category of the Log.</summary>
        public string Category { get { return _log.Category; } }
        /// <summary>The timestamp of the Log.</summary>
        public DateTime Timestamp { get { return _log.Timestamp; } }
        /// <summary>The classifier of the Log.</summary>
        public Logging.Severity _Severity { get { return _log.Severity; } }

        /// <summary>The severity of the Log.</summary>
        public MessageSeverity Severity
        {
            get
            {
                // Only the four listed severities map one to one. Severity.All, which every debug
                // entry uses, and any other value fall to Information.
                switch (_log.Severity)
                {
                    case Logging.Severity.Information:
                        return MessageSeverity.Information;
                    case Logging.Severity.Success:
                        return MessageSeverity.Success;
                    case Logging.Severity.Warning:
                        return MessageSeverity.Warning;
                    case Logging.Severity.Error:
                        return MessageSeverity.Error;
                    default:
                        return MessageSeverity.Information;
                }
            }
        }

        /// <summary>The message of the Log.</summary>
        public string Message
        {
            get
            {
                if (_log is ASPLog aspLog)
                {
                    //Only props the raw Message, not the prefix.
                    return aspLog.RawMessage;
                }
                else
                {
                    // Entries that are not ASPLog have no separate raw text, so their full Message
                    // is returned.
                    return _log.Message;
                }
            }
        }

        /// <summary>The additional Data with Log. </summary>
        public object? Data { get { return _log.Data; } }
    }
    #endregion Log Classes
}
