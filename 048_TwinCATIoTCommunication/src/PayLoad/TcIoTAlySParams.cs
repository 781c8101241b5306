using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TwinCAT.IoT.Communication.PayLoad
{
    #region -> Enums
    /// <summary>
    /// Describes the modi of recording by the analytics storage provider
    /// </summary>
    public enum RecordMode
    {
        /// <summary>
        /// Start a new recording
        /// </summary>
        Start = 0,
        /// <summary>
        /// Stop an existing recording
        /// </summary>
        Stop = 1,
        /// <summary>
        /// Recording will start as soon as a key event on the Master takes place (see tf6100 documentation)
        /// </summary>
        AutoStart = 2,
        /// <summary>
        /// Cancel Autostart, set provider to sleep
        /// </summary>
        AutoStartCancel = 3
    }

    /// <summary>
    /// The format the raw data is encoded in
    /// </summary>
    public enum RawDataFormat
    {
        /// <summary>
        /// Symbol information encoded in binary
        /// </summary>
        Bin = 0,
        /// <summary>
        /// Symbol information encoded in JSON
        /// </summary>
        Json = 1,
    }

    /// <summary>
    /// Represents the severity of an message
    /// </summary>
    public enum MessageSeverity
    {
        /// <summary>
        /// An informational message
        /// </summary>
        Information = 0,
        /// <summary>
        /// A succesfull message
        /// </summary>
        Success = 1,
        /// <summary>
        /// A warning message
        /// </summary>
        Warning = 2,
        /// <summary>
        /// An error message
        /// </summary>
        Error = 3
    }

    /// <summary>
    /// Describes the modes of symbol selection 
    /// </summary>
    public enum SymbolMode
    {
        /// <summary>
        /// Provider returns all symbols of source
        /// </summary>
        All = 0,
        /// <summary>
        /// Provider returns a subset
        /// </summary>
        Subset
    }

    /// <summary>
    /// Describes the state of an stream
    /// </summary>
    public enum TcIoTAlySPSetGetHistoricalState
    {
        /// <summary>
        /// Pause sending the historical stream.
        /// </summary>
        Pause,
        /// <summary>
        /// Resume a paused stream.
        /// </summary>
        Continue,
        /// <summary>
        /// Start again, from the RestartTimestamp sent in the command.
        /// </summary>
        Restart,
        /// <summary>
        /// Stop the stream.
        /// </summary>
        Stop,
        /// <summary>
        /// Change the stream parameters (duration, sample count, package size, sample time). The
        /// numbering is implicit from 0, so member order is part of the wire value.
        /// </summary>
        Update
    }

    /// <summary>
    /// Recording method
    /// </summary>
    public enum RingBufferMode
    {
        /// <summary>
        /// No ring buffer. Values are implicit from 0, so reordering members changes their numeric
        /// values.
        /// </summary>
        None,
        /// <summary>
        /// The buffer is limited by time.
        /// </summary>
        TimeBased,
        /// <summary>
        /// The buffer is limited by data amount.
        /// </summary>
        DataBased
    }
    #endregion
}
