using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Text;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.IoT;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    /// <summary>
    /// Delete storage command
    /// </summary>
    public class TcIoTAlySPDeleteStorage_Cmd : JsonPayload
    {

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd() : this(false)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd(bool encrypted) : base(encrypted)
        {
            // DeleteType has no StringEnumConverter, so it is serialized as a number: Storage is
            // 0, Record is 1. Reordering the enum changes what the messages mean.
            DeleteType = DeleteCmdType.Record;
            Topic = string.Empty;
            Layout = Guid.Empty;
            SystemID = string.Empty;
            Alias = string.Empty;
            RecordIDs = new List<long>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            // The defaults are set first, so a key missing from the JSON keeps its default
            // (DeleteType Record, empty strings and list).
            Init(data);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "deleteType")]
        public DeleteCmdType DeleteType { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "layout")]
        public Guid Layout { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "systemID")]
        public string SystemID { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "recordIDs")]
        public List<long> RecordIDs { get; set; }

        /// <summary>
        /// JSON, optional: alias of the recording to delete
        /// </summary>
        [JsonProperty(PropertyName = "alias", NullValueHandling = NullValueHandling.Ignore)]
        public string Alias { get; set; }

        /// <summary>
        /// JSON, optional: storage of the recording to delete
        /// </summary>
        [JsonProperty(PropertyName = "storageGuid")]
        public Guid StorageGuid { get; set; }

        /// <summary>
        /// JSON, optional: ID of the recording to delete
        /// </summary>
        [JsonProperty(PropertyName = "recordingID")]
        public long RecordingID { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // With encrypt set, the output is the UTF-8 bytes of the encrypted string, not of the
            // JSON itself.
            if (encrypt)
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            else
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Clearing values and list.
        /// </summary>
        protected override void OnDispose()
        {
            Topic = null;
            Layout = Guid.Empty;
            SystemID = null;
            // RecordIDs is null when the incoming JSON had no "recordIDs" key, so it is checked
            // before clearing.
            if (RecordIDs != null)
            {
                RecordIDs.Clear();
                RecordIDs = null;
            }
        }
    }
}
