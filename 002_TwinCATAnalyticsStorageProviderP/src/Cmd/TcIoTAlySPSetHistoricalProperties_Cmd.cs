/*
 * Holds a request to change the properties of a historical record as a JSON payload. The record is
 * addressed by RecordID and RecordingID, and the request carries one general property object plus
 * a list of per-symbol property objects. CmdType starts as ADDORUPDATE. The byte-array constructor
 * sets these defaults and then passes the data to Init.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPSetHistoricalProperties_Cmd : JsonPayload
    {
        public TcIoTAlySPSetHistoricalProperties_Cmd()
            : this(false)
        {
        }

        public TcIoTAlySPSetHistoricalProperties_Cmd(bool encrypted = false)
            : base(encrypted)
        {
            RecordID = 0;
            RecordingID = 0;
            // Both collections start non-null, so a new command writes them to JSON.
            // NullValueHandling.Ignore omits them only once they are set to null; an empty list is
            // still written as [].
            Properties = new TcIoTAlySP_PropertyObject();
            SymbolProperties = new List<TcIoTAlySP_SymbolPropertyObject>();
            CmdType = TcIoTAlySP_SetHistoricalPropertiesCmd.ADDORUPDATE;
        }

        public TcIoTAlySPSetHistoricalProperties_Cmd(byte[] data, bool encrypted = false)
          : this(encrypted)
        {
            // Runs after the defaults are set, so values from Init take their place.
            Init(data);
        }

        /// <summary>
        /// The record ID
        /// </summary>
        [JsonProperty(PropertyName = "recordID")]
        public long RecordID { get; set; }

        /// <summary>
        /// The RecordingID
        /// </summary>
        [JsonProperty(PropertyName = "recordingID")]
        public long RecordingID { get; set; }

        /// <summary>
        /// The Properties
        /// </summary>
        [JsonProperty(PropertyName = "properties", NullValueHandling = NullValueHandling.Ignore)]
        public TcIoTAlySP_PropertyObject Properties { get; set; }

        /// <summary>
        /// The SymbolProperties
        /// </summary>
        [JsonProperty(PropertyName = "symbolProperties", NullValueHandling = NullValueHandling.Ignore)]
        public List<TcIoTAlySP_SymbolPropertyObject> SymbolProperties { get; set; }

        /// <summary>
        /// The cmdType
        /// </summary>
        [JsonProperty(PropertyName = "cmdType")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TcIoTAlySP_SetHistoricalPropertiesCmd CmdType { get; set; }

        /// <summary>
        /// SymbolProperties is cleared in place before its reference is dropped, which also empties
        /// the list for any other code holding the same instance. CmdType is not reset.
        /// </summary>
        protected override void OnDispose()
        {
            RecordID = 0;
            RecordingID = 0;
            Properties = default!;

            if (SymbolProperties != null)
            {
                SymbolProperties.Clear();
                SymbolProperties = default!;
            }
        }
    }
}
