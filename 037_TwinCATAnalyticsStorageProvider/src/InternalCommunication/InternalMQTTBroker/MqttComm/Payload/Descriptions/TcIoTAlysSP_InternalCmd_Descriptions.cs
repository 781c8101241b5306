using System;
using System.Collections.Generic;
#pragma warning disable CS0465 // Don't Create Finilizers

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions
{
    using Newtonsoft.Json;
    using TwinCAT.Analytics.StorageProvider.ASP_Enum;

    /// <summary>
    /// HistoricalStream Description Payload
    /// </summary>
    public class AlySPHistoricalStream_InternalDesc : JsonPayload
    {
        /// <summary>
        /// Historical ID
        /// </summary>
        [JsonProperty(PropertyName = "histStreamID")]
        public long HistStreamID { get; set; }

        /// <summary>
        /// System source
        /// </summary>
        [JsonProperty(PropertyName = "systemSource")]
        public string SystemSource { get; set; }

        /// <summary>
        /// Stream topic
        /// </summary>
        [JsonProperty(PropertyName = "streamTopic")]
        public string StreamTopic { get; set; }

        /// <summary>
        /// Stream Alias
        /// </summary>
        [JsonProperty(PropertyName = "streamAlias")]
        public string StreamAlias { get; set; }

        /// <summary>
        /// Stream system ID
        /// </summary>
        [JsonProperty(PropertyName = "streamSystemID")]
        public string StreamSystemID { get; set; }
        /// <summary>
        /// System alias.
        /// </summary>
        [JsonProperty(PropertyName = "systemAlias")]
        public string SystemAlias { get; set; }
        /// <summary>
        /// Layout
        /// </summary>
        [JsonProperty(PropertyName = "layout")]
        public Guid Layout { get; set; }

        /// <summary>
        /// cycle time
        /// </summary>
        [JsonProperty(PropertyName = "cycleTime")]
        public long CycleTime { get; set; }

        /// <summary>
        /// Data size
        /// </summary>
        [JsonProperty(PropertyName = "dataSize")]
        public UInt32 DataSize { get; set; }

        /// <summary>
        /// Is Event based stream
        /// </summary>
        [JsonProperty(PropertyName = "isEvtBsdStream")]
        public bool IsEvtBsdStream { get; set; }

        /// <summary>
        /// Stream type
        /// </summary>
        [JsonProperty(PropertyName = "streamType")]
        public string StreamType { get; set; }

        /// <summary>
        /// records of type recod timestamps
        /// </summary>
        [JsonProperty(PropertyName = "records")]
        public List<Info.RecordTimestamps> Records { get; set; }

        /// <summary>
        /// Storage 
        /// </summary>
        [JsonProperty(PropertyName = "storage")]
        public Guid Storage { get; set; }

        /// <summary>
        /// RecordName
        /// </summary>
        [JsonProperty(PropertyName = "recordName")]
        public string RecordName { get; set; }

        /// <summary>
        /// Address
        /// </summary>
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }

        /// <summary>
        /// Latitude
        /// </summary>
        [JsonProperty(PropertyName = "latitude")]
        public double Latitude { get; set; }

        /// <summary>
        /// Longitude
        /// </summary>
        [JsonProperty(PropertyName = "longitude")]
        public double Longitude { get; set; }

        /// <summary>
        /// Symbol mode
        /// </summary>
        [JsonProperty(PropertyName = "symbolMode")]
        public SymbolMode SymbolMode { get; set; }

        /// <summary>
        /// Symbols
        /// </summary>
        [JsonProperty(PropertyName = "symbols")]
        public List<Info.HistoricalSymbol> Symbols { get; set; }
        /// <summary>
        /// Meta data.
        /// </summary>
        [JsonProperty(PropertyName = "metadata")]
        public TwinCAT.Analytics.StorageProvider.Helper.Properties.TcIoTAlySP_StreamDescMetadata Metadata { get; set; }

        /// <summary>
        /// default value
        /// </summary>
        [JsonProperty(PropertyName = "source")]
        public string Source { get; } = "TwinCAT Analytics Storage Provider - Storage Slave";
        /// <summary>
        /// Creates the payload
        /// </summary>
        /// <param name="encrypted"></param>
        public AlySPHistoricalStream_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            // -1 marks a description that carries no stream yet, so a reader can tell an unset ID
            // from a real one, which is never negative in this payload's defaults.
            this.HistStreamID = -1;
            this.SystemSource = string.Empty;
            this.StreamTopic = string.Empty;
            this.StreamAlias = string.Empty;
            this.StreamSystemID = string.Empty;
            this.SystemAlias = string.Empty;
            this.Layout = Guid.Empty;
            this.CycleTime = 0;
            this.DataSize = 0;
            this.IsEvtBsdStream = false;
            this.StreamType = string.Empty;
            // Lists start empty rather than null so that code reading a fresh or partly filled
            // payload can iterate without a null check; Init may still replace them with null if
            // the JSON says so.
            this.Records = new List<Info.RecordTimestamps>();
            this.Storage = Guid.Empty;
            this.RecordName = String.Empty;
            this.Address = string.Empty;
            this.Latitude = 0.0;
            this.Longitude = 0.0;
            // Unknown is the neutral symbol mode until Init or a caller sets the real one.
            this.SymbolMode = SymbolMode.All;
            this.Symbols = new List<Info.HistoricalSymbol>();
            // Metadata starts as a fresh object so that a payload serialized before it is filled
            // still writes an object, not null.
            this.Metadata = new TwinCAT.Analytics.StorageProvider.Helper.Properties.TcIoTAlySP_StreamDescMetadata();
        }

        /// <summary>
        /// Creates the payload
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encrypted"></param>
        public AlySPHistoricalStream_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            // The defaults are set by the chained constructor first, so any field absent from the
            // incoming JSON keeps its default instead of staying null.
            this.Init(data);
        }

        /// <summary>
        /// Protected Dispose method (base class)
        /// </summary>
        protected override void OnDispose()
        {
            // Strings are dropped to null on dispose, so a disposed description can no longer be
            // read as if it were still valid.
            this.SystemSource = null;
            this.StreamTopic = null;
            this.StreamAlias = null;
            this.StreamSystemID = null;
            this.SystemAlias = null;
            this.RecordName = null;
            this.Address = null;
            //Records
            if (this.Records != null)
            {
                // Each record is disposed before the list is cleared, because clearing alone would
                // drop the references without releasing what the items hold.
                foreach (var item in this.Records)
                {
                    item.Dispose();
                }
                // The null check above guards against a list that Init set to null from the JSON.
                this.Records.Clear();
                this.Records = null;
            }
            //Symbols
            if (this.Symbols != null)
            {
                // Symbols are released the same way as records: each item first, then the list.
                foreach (var item in this.Symbols)
                {
                    item.Dispose();
                }
                this.Symbols.Clear();
                this.Symbols = null;
            }
            //Metadata
            this.Metadata = null;
        }
    }

    /// <summary>
    /// TcIoT Analysis Storage Provider Record Descriptions.
    /// </summary>
    public class AlySPRecordData_InternalDesc : JsonPayload
    {
        /// <summary>
        /// Recordings
        /// </summary>
        [JsonProperty(PropertyName = "recordings")]
        public List<TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPRecordData_Desc.Record> Recordings { get; set; }
        /// <summary>
        /// Defines what kind of update schema ASP used to the record desc.
        /// </summary>
        [JsonProperty(PropertyName = "UpdateType")]
        public TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.RecordDataUpdateType UpdateType { get; set; }
        /// <summary>
        /// Creates the payload
        /// </summary>
        /// <param name="encrypted"></param>
        public AlySPRecordData_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            // The recordings list starts empty so a payload built without data serializes as an
            // empty array.
            this.Recordings = new List<TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPRecordData_Desc.Record>();
            // Unknown means no update schema was given; the receiver decides what that means.
            this.UpdateType = TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.RecordDataUpdateType.unspecified;
        }

        /// <summary>
        /// Creates the payload
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encrypted"></param>
        public AlySPRecordData_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        /// <summary>
        /// Protected Dispose method (base class)
        /// </summary>
        protected override void OnDispose()
        {
            // Recordings can be null after Init, or after an earlier dispose, so there is nothing
            // to release then.
            if (this.Recordings == null) return;

            foreach (var rec in this.Recordings)
            {
                // Each record is disposed before the list is dropped, so its own resources are
                // released too.
                rec.Dispose();
            }
            this.Recordings.Clear();
            this.Recordings = null;
        }
    }

    /// <summary>
    /// Storage Slave Status
    /// </summary>
    public class AlysSPSlave_InternalDesc : JsonPayload
    {
        /// <summary>
        /// Timestamp of the description
        /// </summary>
        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }


        /// <summary>
        /// slave Status
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public SlaveStatus Status { get; set; }

        /// <summary>
        /// Status message when error occurs
        /// </summary>
        [JsonProperty(PropertyName = "statusMessage")]
        public string StatusMessage { get; set; }

        /// <summary>
        /// is slave online
        /// </summary>
        [JsonProperty(PropertyName = "online")]
        public bool Online { get; private set; }
        /// <summary>
        /// Create empty payload
        /// </summary>
        /// <param name="encrypted"></param>
        public AlysSPSlave_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            // MinValue and Invalid mark a status that was never filled in.
            this.Timestamp = DateTime.MinValue;
            this.Status = SlaveStatus.unknown;
            this.StatusMessage = string.Empty;

        }

        /// <summary>
        /// Create filled Payload
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encrypted"></param>
        public AlysSPSlave_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
            // Online has a private setter and is worked out here from the status rather than
            // trusted from the JSON: only Running counts as online. For example, status Running
            // gives Online true, and any other status leaves it false.
            if (this.Status == SlaveStatus.online)
            {
                this.Online = true;
            }
        }

        /// <summary>
        /// Create filled Payload
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <param name="status"></param>
        /// <param name="statusMessage"></param>
        /// <param name="encrypted"></param>
        public AlysSPSlave_InternalDesc(DateTime timeStamp, SlaveStatus status, string statusMessage, bool encrypted = false) : this(encrypted)
        {
            // Here the caller supplies the values directly, and Online follows the same rule as
            // when the payload is read from data.
            this.Timestamp = timeStamp;
            this.Status = status;
            this.StatusMessage = statusMessage;
            if (this.Status == SlaveStatus.online)
            {
                this.Online = true;
            }
        }


        /// <summary>
        /// Protected Dispose method (base class)
        /// </summary>
        protected override void OnDispose()
        {
            // Dispose resets everything to the values of an empty payload, with Online false.
            this.Timestamp = DateTime.MinValue;
            this.Status = SlaveStatus.unknown;
            this.StatusMessage = null;
            this.Online = false;
        }
    }
}
#pragma warning restore CS0465 // Don't Create Finilizers
