using Newtonsoft.Json;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    /// <summary>
    /// Command descriptor for type <see cref="TcIoTAlySPDeleteRecords_Cmd"/>. 
    /// Used to request the deletion of a list of record datasets from the history DB
    /// </summary>
    public class TcIoTAlySPInternal_DeleteRecords_Cmd : JsonPayload
    {
        /// <summary>
        /// List of TwinCAT Analytics Storage Provider record dataset IDs to be deleted from the history DB
        /// </summary>
        [JsonProperty(PropertyName = "recordIDs")]
        public List<long> RecordIDs { get; set; }

        /// <summary>
        /// Starts with an empty list, not null, so callers can add IDs or iterate without a null
        /// check.
        /// </summary>
        public TcIoTAlySPInternal_DeleteRecords_Cmd(bool encrypted = false) : base(encrypted)
        {
            RecordIDs = new List<long>();
        }


        public TcIoTAlySPInternal_DeleteRecords_Cmd(byte[] data) : this(data, false)
        {
        }

        /// <summary>
        /// Defaults run first so an omitted "recordIDs" field leaves an empty list rather than
        /// null.
        /// </summary>
        public TcIoTAlySPInternal_DeleteRecords_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }

        /// <summary>
        /// The null check covers a second dispose or a payload that set the list to null. After
        /// this call, RecordIDs is null.
        /// </summary>
        protected override void OnDispose()
        {
            if (RecordIDs != null)
            {
                RecordIDs.Clear();
                RecordIDs = null;
            }
        }
    }
}
