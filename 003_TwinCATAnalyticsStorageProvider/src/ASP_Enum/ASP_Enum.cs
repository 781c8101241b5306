using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TwinCAT.Analytics.StorageProvider.ASP_Enum
{
    /// <summary>
    /// Values of this enumeration are used to request information if the ASP offers.
    /// </summary>
    public enum AlySPInfoType
    {
        /// <summary>
        /// Request the list of historical streams that are received from the cloud.
        /// </summary>
        GetHistoricalStreamList,

        /// <summary>
        /// Request information to historical streams that are received from the cloud.
        /// </summary>
        GetHistoricalStreamInfo,

        /// <summary>
        /// No information requested yet (the default of a new command).
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Describes which of both cancel possibilities shall be used
    /// </summary>
    public enum CancelType
    {
        /// <summary>
        /// only historical Data running recordings are canceled
        /// </summary>
        HistoricalData,

        /// <summary>
        /// Record Data and historical Data running recordings are canceled
        /// </summary>
        AllRecordData,

        /// <summary>
        /// allhistorical Data running recordings are canceled
        /// </summary>
        AllHistoricalData,

        /// <summary>
        /// No cancel type given yet (the default of a new command).
        /// </summary>
        Unknown
    }

    public enum CleanupControlAction
    {
        Configure,
        Start,
        Stop,
        Update,
        Delete,
        Unknown,
    }

    public enum CleanupDeleteGranularity
    {
        Exact,
        Batch,
    }

    public enum CleanupMode
    {
        None,
        TimeBased,
        DataBased,
        SampleCntBased
    }

    /// <summary>
    /// Flags enum, so values combine bitwise, e.g. TimeBased | SampleCnt = 5; None (0) means no
    /// cleanup mode is supported.
    /// </summary>
    [Flags]
    public enum CleanupModeSupport
    {
        None = 0,
        /// <summary>
        /// Each mode takes its own bit so any subset fits in one value.
        /// </summary>
        TimeBased = 1 << 0,
        DataBased = 1 << 1,
        SampleCnt = 1 << 2
    }

    public enum CleanupPublishMode
    {
        Off,
        Continuous,
        Batch,
    }

    public enum CleanupReferenceTime
    {
        DataTime,
        SystemTime,
    }

    public enum CleanupScope
    {
        Record,
        Recording,
    }

    /// <summary>
    /// Lowercase member names with fixed values; reordering keeps the numbers, but renaming changes
    /// any text form.
    /// </summary>
    public enum ControlMode
    {
        /// <summary>
        /// Values are pinned explicitly, so stored or transmitted numbers stay stable.
        /// </summary>
        start = 0,
        stop = 1,
        deleteSettings = 2,
        Unknown = -1,
    }

    public enum DeleteCmdType
    {
        /// <summary>
        /// Storage is meaningful only for SQL binary storage; Record needs a list of recording
        /// GUIDs.
        /// </summary>
        Storage,    // only for SQL Binary Storage: clean STORAGE sequence table
        Record,     // delete recordings for a given list of recording GUIDs
    }

    public enum HistStreamState
    {
        /// <summary>
        /// Not_Initialized is first and so is the default value of a new field.
        /// </summary>
        Not_Initialized,
        Initializing,

        Started_PauseMode,

        Running,
        Finished,

        Pausing,
        Paused,

        Canceling,
        Canceled,

        Continuing,
        Restarting,
        Stopping,
        Stalled
    }

    public enum MessageService
    {
        Delete,
        Save,
        ReadHistorical,
        NONE,
        Subscribe,
        Unsubscribe
    }

    public enum MessageSeverity
    {
        Information,
        Success,
        Warning,
        Error
    }

    public enum RawDataFormat
    {
        Bin,
        Json,
        Undefined,
    }

    public enum RecordingState
    {
        /// <summary>
        /// Not_Initialized is first and so is the default value of a new field.
        /// </summary>
        Not_Initialized,
        Initializing,

        RecordingCanceled,

        Running,
        Running_QueueHyst,

        Stopping_ReceivingDataStopped,
        RecordingDone,

        WaitingForData,

        Error,
        Deleting,
        Deleted,
    }

    public enum RecordingTemplateCmdType
    {
        Create,
        Delete,
        Update,
        Unknown,
    }

    public enum SymbolMode
    {
        All,
        Subset,
    }


    /// <summary>
    /// State values for a historical data stream maintenance
    /// </summary>
    public enum TcIoTAlySPSetGetHistoricalState
    {
        Pause,
        Continue,
        Restart,
        Stop,
        Update,
        /// <summary>
        /// Skip mode of a historical stream (the storage slaves pass it on as HistoricalStreamStates.Skip).
        /// </summary>
        Skip
    }

    /// <summary>
    /// define COMMAND for: TcIoTAlySP_SetHistoricalProperties / AlyHist_SetData
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TcIoTAlySP_SetHistoricalPropertiesCmd
    {
        /// <summary>
        /// The StringEnumConverter on this enum makes JSON carry these names as text, so renaming a
        /// member breaks existing payloads.
        /// </summary>
        ADDORUPDATE,
        OVERRIDE,
        RESET
    }

    public enum TimeMode
    {
        Milliseconds,
        Seconds,
        Minutes,
        Hours,
        Days
    }

    public enum eStoreType
    {
        /// <summary>
        /// The XmlEnum names, not the member names, are written to XML, so MsSQL serializes as
        /// "MsSQL_Binary" and CSVFile as "CSV"; renaming a member keeps files readable, changing a
        /// string does not.
        /// </summary>
        [System.Xml.Serialization.XmlEnumAttribute("empty")]
        empty = 0,
        [System.Xml.Serialization.XmlEnumAttribute("AnalyticsFile")]
        AnalyticsFile,
        [System.Xml.Serialization.XmlEnumAttribute("AzureBlob")]
        AzureBlob,
        [System.Xml.Serialization.XmlEnumAttribute("MsSQL_Binary")]
        MsSQL,
        [System.Xml.Serialization.XmlEnumAttribute("InfluxDB_Plain")]
        InfluxDB_Plain,
        [System.Xml.Serialization.XmlEnumAttribute("MsSQL_Plain")]
        MsSQL_Plain,
        [System.Xml.Serialization.XmlEnumAttribute("CSV")]
        CSVFile,
        [System.Xml.Serialization.XmlEnumAttribute("PostgreSQL")]
        PostgreSQL,
        [System.Xml.Serialization.XmlEnumAttribute("Apache_IoTDB")]
        Apache_IoTDB,
    }
}
