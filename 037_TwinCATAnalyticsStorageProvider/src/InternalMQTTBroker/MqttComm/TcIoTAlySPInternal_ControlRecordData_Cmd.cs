using Newtonsoft.Json;
using System;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    /// <summary>
    /// Command descriptor for type <see cref="TcIoTAlySPControlRecordData_Cmd"/>. 
    /// Used to control execution of different record scenarios.
    /// </summary>
    public class TcIoTAlySPInternal_ControlRecordData_Cmd : JsonPayload
    {
        /// <summary>
        /// Type of record data update information.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public InternalComm_Enums.RecordControlTypes Type { get; set; }

        /// <summary>
        /// Unknown is the default, so a payload without a "type" field stays Unknown after Init.
        /// </summary>
        public TcIoTAlySPInternal_ControlRecordData_Cmd(bool encrypted = false) : base(encrypted)
        {
            Type = InternalComm_Enums.RecordControlTypes.Unknown;
        }


        public TcIoTAlySPInternal_ControlRecordData_Cmd(byte[] data) : this(data, false)
        {
        }

        /// <summary>
        /// Defaults are set before Init, so Init only overwrites the fields present in the data.
        /// </summary>
        public TcIoTAlySPInternal_ControlRecordData_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }

        /// <summary>
        /// Returns Type to Unknown so a disposed command no longer reads as a specific control
        /// request.
        /// </summary>
        protected override void OnDispose()
        {
            Type = InternalComm_Enums.RecordControlTypes.Unknown;
        }
    }
}
