using System;
using System.Collections.Generic;
using System.Text;
using TwinCAT.IoT;
#pragma warning disable CS0465 // Don't Create Finilizers

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos
{
    using Newtonsoft.Json;
    using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
    using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
    using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

    /// <summary>
    /// Cancel Historical Transmission
    /// </summary>
    public class TcIoTAlySPInternal_CancelHistoricalStream_Cmd : JsonPayload
    {
        /// <summary>
        /// Created empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_CancelHistoricalStream_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Invalid marks a command whose cancel type was never set; a receiver should not act
            // on it.
            this.Type = InternalComm_Enums.CancelTypes.Invalid;
            this.ResultTopic = string.Empty;
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_CancelHistoricalStream_Cmd(byte[] data) : this(data, false)
        {

        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_CancelHistoricalStream_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            // Fields missing from the JSON keep the defaults set by the chained constructor.
            this.Init(data);
        }

        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            // When encrypt is true, the indented JSON is encrypted as a string first and the
            // result is then encoded as UTF-8. When it is false, the JSON text itself is encoded.
            // The encrypt argument is separate from the encrypted flag passed to the constructor.
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        /// <summary>
        /// The JSON name is lowercase "type", so any peer that produces this message must use the
        /// same key.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public InternalComm_Enums.CancelTypes Type { get; set; }

        /// <summary>
        /// This is the topic the result is published to; it is empty by default.
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void OnDispose()
        {
            this.Type = InternalComm_Enums.CancelTypes.Invalid;
            this.ResultTopic = null;
        }
    }

    /// <summary>
    /// Change Historical Transmission
    /// </summary>
    public class TcIoTAlySPInternal_ChangeHistorical_Cmd : JsonPayload
    {
        /// <summary>
        /// MQTT Topic
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "Topic")]
        public string Topic;
        /// <summary>
        /// MaxSampleCount
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "MaxSampleCount")]
        public int MaxSmplCnt;
        /// <summary>
        /// The JSON key is spelled "MaxPacakgeSize_kb", and peers must send exactly that key, so it
        /// must not be corrected on one side only. The value is in kilobytes.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "MaxPacakgeSize_kb")]
        public int MaxPkgSize_kb;
        /// <summary>
        /// The send duration is given in milliseconds, as the key says.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "SendDuration_ms")]
        public int SendDur_ms;
        /// <summary>
        /// Create Payload
        /// </summary>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_ChangeHistorical_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Zero limits mean that no value was given by the sender.
            this.Topic = string.Empty;
            this.MaxSmplCnt = 0;
            this.MaxPkgSize_kb = 0;
            this.SendDur_ms = 0;
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_ChangeHistorical_Cmd(byte[] data) : this(data, false)
        {
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ChangeHistorical_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }
        /// <summary>
        /// Dispose
        /// </summary>
        protected override void OnDispose()
        {
            // Dispose resets the fields to their constructor defaults, not to null.
            this.Topic = string.Empty;
            this.MaxSmplCnt = 0;
            this.MaxPkgSize_kb = 0;
            this.SendDur_ms = 0;
        }
    }
    /// <summary>
    /// Change historical Transmission state.
    /// </summary>
    public class TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd : JsonPayload
    {

        /// <summary>
        /// Created empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Invalid marks a state that was never set.
            this.State = InternalComm_Enums.HistoricalStreamStates.Invalid;
            this.ResultTopic = string.Empty;
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(byte[] data) : this(data, false)
        {

        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        [JsonProperty(PropertyName = "state")]
        public InternalComm_Enums.HistoricalStreamStates State { get; set; }

        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void OnDispose()
        {
            this.State = InternalComm_Enums.HistoricalStreamStates.Invalid;
            this.ResultTopic = null;
        }
    }
    /// <summary>
    /// Configure cleanup section.
    /// </summary>
    public class TcIoTAlySPInternal_ConfigureCleanup_Cmd : JsonPayload
    {

        /// <summary>
        /// Configure the cleanup.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "configureCmd")]
        public TcIoTAlySPCleanupControl_Cmd ConfigureCmd;

        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_ConfigureCleanup_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Both parts start as fresh objects so that an empty command still serializes with
            // complete sub-objects.
            this.ConfigureCmd = new TcIoTAlySPCleanupControl_Cmd();
            this.InternalInfo = new CleanupInternalCmdInfo();
        }

        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ConfigureCleanup_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// Create payload from payload and internalInfo
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="internalInfo"></param>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_ConfigureCleanup_Cmd(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo, bool encrypted = false) : this(encrypted)
        {
            this.ConfigureCmd = cmd;
            // A null internalInfo is replaced with a fresh object, so InternalInfo is not null
            // after this constructor. ConfigureCmd, however, is taken as given and may be null.
            this.InternalInfo = internalInfo ?? new CleanupInternalCmdInfo();
        }

        /// <summary>
        /// Holds internal command aditional information.
        /// </summary>
        [JsonProperty(PropertyName = "internalInfo")]
        public CleanupInternalCmdInfo InternalInfo { get; set; }

        /// <summary>
        /// Gets the internal info
        /// </summary>
        /// <returns></returns>
        public CleanupInternalCmdInfo ToInternalInfo()
        {
            // Init or a caller can still set InternalInfo to null, so this accessor always returns
            // an object.
            return this.InternalInfo ?? new CleanupInternalCmdInfo();
        }
        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            // Only ConfigureCmd is released here; InternalInfo is left as it is.
            this.ConfigureCmd?.Dispose();
            this.ConfigureCmd = null;
        }
    }
    /// <summary>
    /// Control the recording by id or all
    /// </summary>
    public class TcIoTAlySPInternal_ControlRecordData_Cmd : JsonPayload
    {
        /// <summary>
        /// Created empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ControlRecordData_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Invalid marks a control type that was never set.
            this.Type = InternalComm_Enums.RecordControlTypes.Invalid;
        }

        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_ControlRecordData_Cmd(byte[] data) : this(data, false)
        {

        }

        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ControlRecordData_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// Control Data of Command
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public InternalComm_Enums.RecordControlTypes Type { get; set; }

        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            this.Type = InternalComm_Enums.RecordControlTypes.Invalid;
        }
    }
    /// <summary>
    /// Delete cleanup by it's key.
    /// </summary>
    public class TcIoTAlySPInternal_DeleteCleanup_Cmd : JsonPayload
    {

        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_DeleteCleanup_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Guid.Empty means no cleanup key was given.
            this.CleanupKey = Guid.Empty;
        }

        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_DeleteCleanup_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }
        /// <summary>
        /// This key selects the cleanup to delete.
        /// </summary>
        [JsonProperty(PropertyName = "cleanupKey")]
        public Guid CleanupKey { get; set; }
        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            this.CleanupKey = Guid.Empty;
        }
    }
    /// <summary>
    /// Delete Historical Recording
    /// </summary>
    public class TcIoTAlySPInternal_DeleteHistRecording_Cmd : JsonPayload
    {
        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_DeleteHistRecording_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Zero is the default recording ID when none is given.
            this.HistoricalRecordingID = 0;
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_DeleteHistRecording_Cmd(byte[] data) : this(data, false)
        {

        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_DeleteHistRecording_Cmd(byte[] data, bool encrypted) : base(encrypted)
        {
            // This constructor chains to base and not to this(encrypted), so HistoricalRecordingID
            // gets its default from the type. That default is zero for a long, the same as the
            // other constructor.
            this.Init(data);
        }
        /// <summary>
        /// This is the ID of the historical recording to delete.
        /// </summary>
        [JsonProperty(PropertyName = "historicalRecordingID")]
        public long HistoricalRecordingID { get; set; }

        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            this.HistoricalRecordingID = 0;
        }
    }

    public class TcIoTAlySPInternal_DeleteRecords_Cmd : JsonPayload
    {
        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_DeleteRecords_Cmd(bool encrypted = false) : base(encrypted)
        {
            // The list starts empty, so no record IDs are deleted unless data supplies them.
            this.RecordIDs = new List<long>();
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_DeleteRecords_Cmd(byte[] data) : this(data, false)
        {

        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_DeleteRecords_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// These are the IDs of the records to delete; duplicates are not filtered here.
        /// </summary>
        [JsonProperty(PropertyName = "recordIDs")]
        public List<long> RecordIDs { get; set; }

        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            // RecordIDs can be null after Init or after an earlier dispose.
            if (this.RecordIDs != null)
            {
                this.RecordIDs.Clear();
                this.RecordIDs = null;
            }
        }
    }
    /// <summary>
    /// Gets the historical stream.
    /// </summary>
    public class TcIoTAlySPInternal_GetHistorical_Cmd : JsonPayload
    {
        /// <summary>
        /// Submits a historical request for the selected records
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "getHistoricalInput")]
        public InternalCommunication.Helper.CommandInputs.GetHistoricalStreamInput GetHistoricalInput;
        /// <summary>
        /// store the global guid for all active historical streams
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "globalActiveHistStreamGuid")]
        public Guid GlobalActiveHistStreamGuid;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTAlySPInternal_GetHistorical_Cmd"/> class.
        /// </summary>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        public TcIoTAlySPInternal_GetHistorical_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Guid.Empty means no global active historical stream is associated with this request.
            this.GlobalActiveHistStreamGuid = Guid.Empty;
            this.GetHistoricalInput = new InternalCommunication.Helper.CommandInputs.GetHistoricalStreamInput();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTAlySPInternal_GetHistorical_Cmd"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public TcIoTAlySPInternal_GetHistorical_Cmd(byte[] data) : this(data, false)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTAlySPInternal_GetHistorical_Cmd"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        public TcIoTAlySPInternal_GetHistorical_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }
        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <param name="encrypt"></param>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }
        /// <summary>
        /// Dispose
        /// </summary>
        protected override void OnDispose()
        {
            this.GlobalActiveHistStreamGuid = Guid.Empty;
            // GetHistoricalInput is disposed without a null check, so it must not be null when
            // Dispose runs, for example after Init has set it to null.
            this.GetHistoricalInput.Dispose();
        }
    }
    /// <summary>
    /// Publish acknowledge to ASP to remove reccord data from cleanup
    /// </summary>
    public class TcIoTAlySPInternal_PublishAckCleanup_Cmd : JsonPayload
    {

        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_PublishAckCleanup_Cmd(bool encrypted = false) : base(encrypted)
        {
            // A fresh acknowledgement defaults to true, so a sender has to clear Acknowledged
            // explicitly to send a negative one.
            this.CleanupKey = Guid.Empty;
            this.ResultTopic = string.Empty;
            this.Acknowledged = true;
        }

        /// <summary>
        /// Create payload
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_PublishAckCleanup_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }
        [JsonProperty(PropertyName = "cleanupKey")]
        public Guid CleanupKey { get; set; }
        /// <summary>
        /// A null ResultTopic is left out of the JSON, rather than written as null.
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic", NullValueHandling = NullValueHandling.Ignore)]
        public string ResultTopic { get; set; }
        [JsonProperty(PropertyName = "acknowledged")]
        public bool Acknowledged { get; set; }

        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            // Acknowledged is not reset on dispose.
            this.CleanupKey = Guid.Empty;
            this.ResultTopic = null;
        }
    }

    /// <summary>
    /// Collection of all possible record data commands
    /// </summary>
    public class TcIoTAlySPInternal_RecordData_Cmd : JsonPayload
    {
        /// <summary>
        /// RecordData command
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "recordDataCmd")]
        public TcIoTAlySPRecordData_Cmd RecordDataCmd;
        /// <summary>
        /// Source metatdata of the record to register
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "sourceMetadata", NullValueHandling = NullValueHandling.Ignore)]
        public TcIoTAlySPRecordSourceMetadata SourceMetadata;
        /// <summary>
        /// Used by the storage slave for internal comunication. 
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "recordDataGuid")]
        public Guid RecordDataGuid;
        /// <summary>
        /// connection settings
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "connSettings")]
        public string CommSettings;
        #region ASP_7

        /// <summary>
        /// Defines which pipeline shall be used for import. If no pipeline is defined, all possible pipelines are used.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "pipeline")]
        public Guid Pipeline;
        #endregion
        /// <summary>
        /// create empty payload
        /// </summary>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_RecordData_Cmd(bool encrypted = false) : base(encrypted)
        {
            // A null CommSettings means no connection settings are given; Guid.Empty for Pipeline
            // means no pipeline is chosen, so all possible pipelines are used, as the field
            // comment states.
            this.CommSettings = null;
            this.Pipeline = Guid.Empty;
            this.RecordDataGuid = Guid.Empty;
            this.RecordDataCmd = new TcIoTAlySPRecordData_Cmd();
        }

        /// <summary>
        /// Create fill payload
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encrypted"></param>
        public TcIoTAlySPInternal_RecordData_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// This class overrides Dispose(bool) instead of OnDispose, and it clears its own fields
        /// before handing over to the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Pipeline = Guid.Empty;
                this.RecordDataGuid = Guid.Empty;
                this.SourceMetadata = null;
                // RecordDataCmd is disposed without a null check, so it must not be null when
                // Dispose runs.
                this.RecordDataCmd.Dispose();
                this.RecordDataCmd = null;
            }

            // The base must still run so that its own dispose handling takes place after the
            // fields here are released.
            base.Dispose(disposing);
        }
    }
    public class TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd : JsonPayload
    {
        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(bool encrypted = false) : base(encrypted)
        {
            // By default the command applies to all streams, and -1 means no recording is
            // selected.
            this.All = true;
            this.HistoricalRecordingID = -1;
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(byte[] data) : this(data, false)
        {

        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// The JSON key "type" carries the All flag, and peers must use this key for it.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public bool All { get; set; }

        /// <summary>
        /// This property has no JsonProperty attribute, so it is serialized under its C# name.
        /// </summary>
        public long HistoricalRecordingID { get; set; }

        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            // Dispose sets All to false, which differs from the constructor default of true.
            this.All = false;
            this.HistoricalRecordingID = -1;
        }
    }
    public class TcIoTAlySPInternal_RestartHistoricalStream_Cmd : JsonPayload
    {
        /// <summary>
        /// Created empty payload
        /// </summary>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_RestartHistoricalStream_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Zero for the timestamp and the sample time means no value was given.
            this.ResultTopic = "";
            this.RestartTimeStamp = 0;
            this.UserSampleTime = 0;
        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        public TcIoTAlySPInternal_RestartHistoricalStream_Cmd(byte[] data) : this(data, false)
        {

        }
        /// <summary>
        /// Create payload from data
        /// </summary>
        /// <param name="data">raw data as json string</param>
        /// <param name="encrypted">Encrypted payload</param>
        public TcIoTAlySPInternal_RestartHistoricalStream_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// This is the point in time the stream is restarted from, as a long value whose unit is
        /// set by the sender.
        /// </summary>
        [JsonProperty(PropertyName = "restartTimeStamp")]
        public long RestartTimeStamp { get; set; }

        /// <summary>
        /// This is a sample time chosen by the user for the restarted stream; zero means none.
        /// </summary>
        [JsonProperty(PropertyName = "userSampleTime")]
        public long UserSampleTime { get; set; }

        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        /// <summary>
        /// Overwrites Dispose method from base class
        /// </summary>
        protected override void OnDispose()
        {
            // Dispose resets to the empty defaults, not to null.
            this.ResultTopic = string.Empty;
            this.RestartTimeStamp = 0;
            this.UserSampleTime = 0;
        }
    }
    /// <summary>
    /// Internal Set historical Properities
    /// </summary>
    public class TcIoTInternalSetHistoricalProperties_Cmd : JsonPayload
    {
        /// <summary>
        /// Submits a request to set the properties of historical streams. Display name is the only customizable prop. Additional fields can be added in the future.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [JsonProperty(PropertyName = "setHistoricalPropertiesCmd")]
        public TcIoTAlySPSetHistoricalProperties_Cmd SetHistoricalPropertiesCmd;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTInternalSetHistoricalProperties_Cmd"/> class.
        /// </summary>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        public TcIoTInternalSetHistoricalProperties_Cmd(bool encrypted = false) : base(encrypted)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTInternalSetHistoricalProperties_Cmd"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public TcIoTInternalSetHistoricalProperties_Cmd(byte[] data) : this(data, false)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTInternalSetHistoricalProperties_Cmd"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        public TcIoTInternalSetHistoricalProperties_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// Serializes the description to raw data
        /// </summary>
        /// <param name="encrypt"></param>
        /// <returns>Raw data as UTF8 byte array</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            }
            else
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        protected override void OnDispose()
        {
            // SetHistoricalPropertiesCmd is dropped here but not disposed; it also has no default
            // and stays null unless Init or a caller sets it.
            this.SetHistoricalPropertiesCmd = null;
        }
    }
}
#pragma warning restore CS0465 // Don't Create Finilizers
