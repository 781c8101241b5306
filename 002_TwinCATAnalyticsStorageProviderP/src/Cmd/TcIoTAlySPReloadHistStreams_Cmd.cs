using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Reload historical streams defined in config json by name
    /// </summary>
    public class TcIoTAlySPReloadHistStreams_Cmd : JsonPayload
    {
        /// <summary>
        /// Reload type enum
        /// </summary>
        public enum ReloadType
        {
            /// <summary>
            /// All currently existing historical streams of local machine will be released. 
            /// Reload all historical streams defined in config json.
            /// </summary>
            All,
            /// <summary>
            /// Given streams in parameter list will be released or reloaded, if defined in config json again. Leave parameter 
            /// values empty to ignore functions.
            /// </summary>
            Specific
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReloadHistStreams_Cmd()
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
        public TcIoTAlySPReloadHistStreams_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // The parameterless constructor does not run here, so a message without "parameter"
            // leaves Parameter null and one without "type" gives All.
            JsonConvert.PopulateObject(JsonString, this);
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
