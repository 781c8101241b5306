/*
 * Info request payload: an info type written by enum name, a result topic and a string-to-string
 * parameter map. There is no separate parameterless constructor, so calling it with no arguments
 * uses the optional encrypted=false. OnDispose nulls the topic and clears, then drops, the map,
 * but leaves InfoType as it is.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPInfo_Cmd: JsonPayload
    {
        public TcIoTAlySPInfo_Cmd(bool encrypted = false): base(encrypted)
        {
            InfoType = AlySPInfoType.Unknown;
            ResultTopic = String.Empty;
            Parameter = new Dictionary<string, string>();
        }

        public TcIoTAlySPInfo_Cmd(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "infoType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AlySPInfoType InfoType { get; set; }

        [JsonProperty(PropertyName = "resultTopic")]
        public String ResultTopic { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, a null map is left out on write and a JSON null is
        /// skipped on read.
        /// </summary>
        [JsonProperty(PropertyName = "parameter", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Parameter { get; set; }

        protected override void OnDispose()
        {
            ResultTopic = null;
            if(Parameter != null)
            {
                Parameter.Clear();
                Parameter = null;
            }
        }
    }
}
