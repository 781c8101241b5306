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
    /// Reload historical streams defined in config json by name
    /// </summary>
    public class TcIoTAlySPReloadHistStreams_Cmd : JsonPayload
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReloadHistStreams_Cmd() : this(false)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReloadHistStreams_Cmd(bool encrypted) : base(encrypted)
        {
            Type = ReloadType.All;
            // A null Parameter is left out of the JSON entirely, while an empty dictionary is
            // written as {}.
            Parameter = new Dictionary<string, string>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReloadHistStreams_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReloadHistStreams_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            // The defaults are set first, so a message without "type" gives All.
            Init(data);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ReloadType Type { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "parameter", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Parameter { get; set; }

        /// <summary>
        /// JSON, optional: the historical stream to reload (Type HistStreamID)
        /// </summary>
        [JsonProperty(PropertyName = "histStreamID")]
        public long HistStreamID { get; set; } = -1;

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // The encrypted form is the UTF-8 bytes of the encrypted string. Both forms are
            // indented JSON.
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
            // Parameter may already be null after deserializing or an earlier dispose.
            if (Parameter != null)
            {
                Parameter.Clear();
                Parameter = null;
            }
        }
    }
}
