using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Delete storage command
    /// </summary>
    public class TcIoTAlySPDeleteStorage_Cmd : JsonPayload
    {

        /// <summary>
        /// Delete type enums
        /// </summary>
        public enum DeleteCmdType
        {
            /// <summary>
            /// Delete complete record file.
            /// </summary>
            Storage,
            /// <summary>
            /// Delete records with specified recordIDs from record file only.
            /// </summary>
            Record
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd()
        {
            // DeleteType has no StringEnumConverter, so it is serialized as a number: Storage is
            // 0, Record is 1. Reordering the enum changes what the messages mean.
            DeleteType = DeleteCmdType.Record;
            Topic = string.Empty;
            Layout = Guid.Empty;
            SystemID = string.Empty;
            RecordIDs = new List<int>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPDeleteStorage_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // Only the base constructor runs before populating, so any key missing from the JSON
            // keeps the CLR default: null strings, Guid.Empty, a null RecordIDs list and
            // DeleteType Storage (0).
            JsonConvert.PopulateObject(JsonString, this);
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
        public List<int> RecordIDs { get; set; }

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
