/*
 * Defines an event message with id, timestamp, severity and text, plus a storage variant that adds
 * a storage message id and a storage guid. Both are JSON payloads, and their byte-array
 * constructors set the defaults before calling Init. Severity is written to JSON as the enum's
 * name rather than its number. The storage variant's OnDispose calls the base reset first and then
 * clears its own two fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Payload.Msg
{
    public class TcIoTAlySPEvent_Msg : JsonPayload
    {
        #region Constructor

        public TcIoTAlySPEvent_Msg(bool encrypted = false)
            :
                base(encrypted)
        {
            ID = 0;
            // new DateTime() is DateTime.MinValue, the same value that OnDispose restores.
            Timestamp = new DateTime();
            Severity = MessageSeverity.Information;
            Message = String.Empty;
        }

        public TcIoTAlySPEvent_Msg(byte[] data, bool encrypted = false)
            :
                this(encrypted)
        {
            Init(data);
        }
        #endregion

        #region Properties

        [JsonProperty(PropertyName = "id")]
        public UInt32 ID
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp
        {
            get;
            set;
        }


        [JsonProperty(PropertyName = "severity")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageSeverity Severity
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "message")]
        public string Message
        {
            get;
            set;
        }
        #endregion

        #region Methods

        protected override void OnDispose()
        {
            // Severity is not reset here and keeps its last value after disposal.
            ID = 0;
            Timestamp = DateTime.MinValue;
            // After disposal Message is null, whereas the constructor sets it to an empty string.
            Message = null;
        }

        #endregion
   
    }
    public class TcIoTAlySPEvent_StorageMsg : TcIoTAlySPEvent_Msg
    {
        #region Properties

        [JsonProperty(PropertyName = "storage_message_id")]
        public long StorageMessageID
        {
            get;
            set;
        }

        /// <summary>
        /// Only needed to distinguish multiple service storage services on a single PLC
        /// </summary>
        [JsonProperty(PropertyName = "storageGuid")]
        public Guid StorageGuid
        {
            get;
            set;
        }
        #endregion

        #region Constructor
        public TcIoTAlySPEvent_StorageMsg(bool encrypted = false)
            :
            base(encrypted)
        {
           
            StorageMessageID = 0;
            StorageGuid = Guid.Empty;
        }

        /// <summary>
        /// this(encrypted) runs the base defaults and then the storage defaults, so Init sees a
        /// fully initialised object.
        /// </summary>
        public TcIoTAlySPEvent_StorageMsg(byte[] data, bool encrypted = false)
            :
                this(encrypted)
        {
            Init(data);
        }
        #endregion

        #region Methods
        protected override void OnDispose()
        {
            // The base fields are reset before the storage fields.
            base.OnDispose();

            StorageMessageID = 0;
            StorageGuid = Guid.Empty;
        }

        #endregion
    }
}
