/*
 * Cancel command payload: a cancel type, written to JSON by enum name, plus a list of string
 * parameters. The byte constructor first runs the default constructor, so Type is Unknown and
 * Parameter is an empty list before Init is called.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPCancel_Cmd: JsonPayload
    {
        public TcIoTAlySPCancel_Cmd(): this(false)
        {
        }

        public TcIoTAlySPCancel_Cmd(bool encrypted = false): base(encrypted)
        {
            Type = CancelType.Unknown;
            Parameter = new List<string>();
        }

        public TcIoTAlySPCancel_Cmd(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }


        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CancelType Type
        {
            get; set;
        }


        /// <summary>
        /// NullValueHandling.Ignore leaves a null list out of the JSON when writing and skips a
        /// JSON null when reading.
        /// </summary>
        [JsonProperty(PropertyName = "parameter", NullValueHandling = NullValueHandling.Ignore)]
        public List<String> Parameter
        {
            get; set;
        }

        protected override void OnDispose()
        {
            // The null check covers a Parameter set to null from outside or by an earlier dispose.
            if(Parameter != null)
            {
                Parameter.Clear();
                Parameter = null;
            }
        }
    }
}
