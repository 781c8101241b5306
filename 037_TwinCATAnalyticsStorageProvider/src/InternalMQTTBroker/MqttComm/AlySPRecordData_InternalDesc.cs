using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    /// <summary>
    /// Description of type <see cref="TcIoTAlySPRecordData_Desc"/>
    /// Contains updated, added and removed records from the register of active records
    /// </summary>
    public class AlySPRecordData_InternalDesc : JsonPayload
    {
        /// <summary>
        /// Defaults are an empty record list and update type None, so omitted fields leave a valid
        /// but empty update.
        /// </summary>
        public AlySPRecordData_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            Recordings = new List<TcIoTAlySPRecordData_Desc.Record>();
            UpdateType = Enums.RecordDataUpdateType.None;
        }
        /// <summary>
        /// The constructor chain sets defaults before Init reads the data.
        /// </summary>
        public AlySPRecordData_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            base.Init(data);
        }

        /// <summary>
        /// List of updated records (the list of records which have been updated compared to the register)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "recordings")]
        public List<TcIoTAlySPRecordData_Desc.Record> Recordings { get; set; }

        /// <summary>
        /// The JSON name keeps the capital letters "UpdateType", unlike the camelCase names
        /// elsewhere.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "UpdateType")]
        public Enums.RecordDataUpdateType UpdateType { get; set; }

        /// <summary>
        /// Disposes each record, then clears the list and sets it to null. Returning early on null
        /// makes a repeated call do nothing.
        /// </summary>
        protected override void OnDispose()
        {
            if (Recordings == null)
                return;

            // A null record in the list would throw here.
            foreach (var record in Recordings)
                record.Dispose();

            Recordings.Clear();
            Recordings = null;

        }
    }
}
