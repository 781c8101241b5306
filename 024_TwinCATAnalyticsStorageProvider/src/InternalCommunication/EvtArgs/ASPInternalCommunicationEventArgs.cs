/*
 * Event-argument types passed between the storage provider's internal communication parties. Each
 * derives from ASPInternalComm_EventArgs and pairs a placeholder constructor (parameterless or
 * defaulted) with one that takes received data. The flag each constructor hands to the base ends
 * up in IsEmpty, so a handler can tell a placeholder from a filled instance. When the
 * SlaveComm_Server raise methods are given null args, they substitute placeholder instances such
 * as new StorageStatisticsEventArgs() or new StorageMessageEventArgs(-1). The cleanup types cover
 * descriptions, messages, commands, stop requests, acknowledgements and record lists, and the rest
 * carry slave status, statistics and storage messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    /// <summary>
    /// Base of every args type here: derived placeholder or slim constructors pass true, and full
    /// constructors pass false.
    /// </summary>
    public class ASPInternalComm_EventArgs : System.EventArgs
    {
        /// <summary>
        /// The default is false, so a base instance built with no argument reports IsEmpty as
        /// false.
        /// </summary>
        public ASPInternalComm_EventArgs(bool isRequest = false)
        {
            this.IsEmpty = isRequest;
        }

        public bool IsEmpty { get; set; }
    }

    public class CleanupDescEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Placeholder with no data: CleanupKey keeps the default Guid value, and Desc and
        /// InternalInfo stay null.
        /// </summary>
        public CleanupDescEventArgs() : base(true) { }

        /// <summary>
        /// Minimum constructor that only carries the cleanup key (guaranteed available
        /// from the message envelope).
        /// </summary>
        public CleanupDescEventArgs(Guid cleanupKey) : base(true)
        {
            // Only the key is set, so IsEmpty is still true even though CleanupKey carries a
            // value; handlers must not read IsEmpty as meaning no key.
            CleanupKey = cleanupKey;
        }

        /// <summary>
        /// Full constructor with deserialized payload and internal metadata.
        /// </summary>
        public CleanupDescEventArgs(TcIoTAlySPCleanup_Desc desc, InternalComm.CleanupCommunication.CleanupInternalDescInfo internalInfo) : base(false)
        {
            Desc = desc;
            InternalInfo = internalInfo;
            // The key is taken from the payload, and a null desc gives Guid.Empty here instead of
            // throwing.
            CleanupKey = desc?.CleanupKey ?? Guid.Empty;
        }

        /// <summary>
        /// Serialized cleanup description from slave (may be null when using slim constructor)
        /// </summary>
        public TcIoTAlySPCleanup_Desc? Desc { get; set; }

        /// <summary>
        /// Internal description metadata from slave (statistics). Null when using slim constructor.
        /// </summary>
        public InternalComm.CleanupCommunication.CleanupInternalDescInfo? InternalInfo { get; set; }

        /// <summary>
        /// The cleanup key from the message envelope header (always available).
        /// </summary>
        public Guid CleanupKey { get; set; }
    }




    public class CleanupMessageEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Placeholder form: IsEmpty is true even when a msgID is passed in, Severity keeps its
        /// enum default and Message stays null.
        /// </summary>
        public CleanupMessageEventArgs(long msgID = -1) : base(true)
        {
            MsgID = msgID;
        }
        public CleanupMessageEventArgs(long msgID, InternalCommunicationTraceSeverity severity, string message) : base(false)
        {
            MsgID = msgID;
            Severity = severity;
            Message = message;
        }

        public long MsgID { get; set; } = -1;
        public InternalCommunicationTraceSeverity Severity { get; set; }
        public string? Message { get; set; }
    }



    public class CleanupCmdEventArgs : ASPInternalComm_EventArgs
    {
        public CleanupCmdEventArgs() : base(true) { }
        /// <summary>
        /// Both objects are stored exactly as given, and null values are not replaced.
        /// </summary>
        public CleanupCmdEventArgs(TcIoTAlySPCleanupControl_Cmd cmd, InternalComm.CleanupCommunication.CleanupInternalCmdInfo internalInfo) : base(false)
        {
            Cmd = cmd;
            InternalInfo = internalInfo;
        }

        /// <summary>
        /// cleanup command payload with external ifnromation
        /// </summary>
        public TcIoTAlySPCleanupControl_Cmd? Cmd { get; set; }

        /// <summary>
        /// cleanup command with internal infromation
        /// </summary>
        public InternalComm.CleanupCommunication.CleanupInternalCmdInfo? InternalInfo { get; set; }
    }


    public class CleanupStopEventArgs : ASPInternalComm_EventArgs
    {
        public CleanupStopEventArgs() : base(true) { }
        public CleanupStopEventArgs(System.Guid cleanupKey) : base(false)
        {
            CleanupKey = cleanupKey;
        }

        /// <summary>
        /// cleaup processing guid
        /// </summary>
        public Guid CleanupKey { get; set; }
    }

    public class CleanupAckEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// A placeholder acknowledgement is not acknowledged, and ResultTopic stays null.
        /// </summary>
        public CleanupAckEventArgs() : base(true)
        {
            this.Acknowledged = false;
        }
        /// <summary>
        /// acknowledged defaults to true, so a caller only passes false to send a negative
        /// acknowledgement for the key and topic.
        /// </summary>
        public CleanupAckEventArgs(Guid cleanupKey, string resultTopic, bool acknowledged = true) : base(false)
        {
            CleanupKey = cleanupKey;
            ResultTopic = resultTopic;
            Acknowledged = acknowledged;
        }

        /// <summary>
        /// cleaup processing guid
        /// </summary>
        public Guid CleanupKey { get; set; }
        public string? ResultTopic { get; set; }

        public bool Acknowledged { get; set; }
    }

    public class CleanupActiveRecordsEventArgs : ASPInternalComm_EventArgs
    {
        public CleanupActiveRecordsEventArgs() : base(true)
        {
            this.ActiveRecords = new List<long>();
        }

        public CleanupActiveRecordsEventArgs(IReadOnlyList<long> activeRecords) : base(false)
        {
            // A null list becomes a new empty List, so ActiveRecords is non-null right after
            // construction; a non-null list is kept by reference, so later changes made through
            // the caller's list show up here.
            this.ActiveRecords = activeRecords ?? new List<long>();
        }

        public IReadOnlyList<long> ActiveRecords { get; set; }

    }

    public class CleanupAvailableRecordingsEventArgs : ASPInternalComm_EventArgs
    {
        public CleanupAvailableRecordingsEventArgs() : base(true)
        {
        this.AvailableRecordings = new List<long>();
    }

        public CleanupAvailableRecordingsEventArgs(IReadOnlyList<long> availableRecordings) : base(false)
    {
        // Same null-to-empty rule as CleanupActiveRecordsEventArgs: a null input becomes an empty
        // list, and any other list is stored by reference.
        this.AvailableRecordings = availableRecordings ?? new List<long>();
    }

        public IReadOnlyList<long> AvailableRecordings { get; set; }

    }

    public class SlaveDescEventArgs : ASPInternalComm_EventArgs
    {
        public SlaveDescEventArgs() : base(true) { }

        /// <summary>
        /// statusMessage may be null; Timestamp and Status are stored unchanged.
        /// </summary>
        public SlaveDescEventArgs(DateTime timestamp, SlaveStatus status, string? statusMessage) : base(false)
        {
            Timestamp = timestamp;
            Status = status;
            StatusMessage = statusMessage;
        }

        /// <summary>
        /// slave status description timestamp
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Slave status update
        /// </summary>
        public SlaveStatus Status { get; set; }

        /// <summary>
        /// Additional information
        /// </summary>
        public string? StatusMessage { get; set; }
    }


    public class StorageStatisticsEventArgs : ASPInternalComm_EventArgs
    {
        public StorageStatisticsEventArgs() : base(true) { }

        /// <summary>
        /// The parameterless form leaves SlaveStat null, and that is the instance
        /// OnReceivedStorageStatistics raises when it is given null args.
        /// </summary>
        public StorageStatisticsEventArgs(SlaveStatisticInfo slaveStat) : base(false)
        {
            SlaveStat = slaveStat;
        }

        /// <summary>
        /// slave statistic
        /// </summary>
        public SlaveStatisticInfo? SlaveStat { get; set; }
    }




    public class StorageMessageEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Same layout and defaults as CleanupMessageEventArgs, but raised through the server's
        /// ReceivedStorageMessage event.
        /// </summary>
        public StorageMessageEventArgs(long msgID = -1) : base(true)
        {
            MsgID = msgID;
        }
        public StorageMessageEventArgs(long msgID, InternalCommunicationTraceSeverity severity, string message) : base(false)
        {
            MsgID = msgID;
            Severity = severity;
            Message = message;
        }

        public long MsgID { get; set; } = -1;
        public InternalCommunicationTraceSeverity Severity { get; set; }
        public string? Message { get; set; }
    }
}
