/*
 * Holds a slave's timestamp, status and status message as a JSON-mapped payload, built either from
 * a byte array passed to Init or from explicit values. Both of those constructors chain to the
 * defaulting constructor first, then set Online only when Status is online. OnDispose resets every
 * property.
 */
using System;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider;


namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Descriptions
{
    public class AlysSPSlave_InternalDesc : JsonPayload
    {
        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty(PropertyName = "status")]
        public SlaveStatus Status { get; set; }

        [JsonProperty(PropertyName = "statusMessage")]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Online starts false and only the two constructors raise it, so changing Status
        /// afterwards leaves Online unchanged.
        /// </summary>
        [JsonProperty(PropertyName = "online")]
        public bool Online { get; private set; }


        public AlysSPSlave_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            // default(DateTime) equals DateTime.MinValue, the same value OnDispose restores.
            Timestamp = default(DateTime);
            Status = SlaveStatus.unknown;
            StatusMessage = string.Empty;
        }

        public AlysSPSlave_InternalDesc(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);

            // This check runs after Init, so Online follows the Status value present once Init
            // returns; any other status leaves Online false.
            if (Status == SlaveStatus.online)
            {
                Online = true;
            }

        }

        public AlysSPSlave_InternalDesc(DateTime timeStamp, SlaveStatus status, string statusMessage, bool encrypted = false) : this(encrypted)
        {
            Timestamp = timeStamp;
            Status = status;
            StatusMessage = statusMessage;

            if(Status == SlaveStatus.online) 
            {
                Online = true;
            }

        }

        protected override void OnDispose()
        {
            Timestamp = DateTime.MinValue;
            Status = SlaveStatus.unknown;
            StatusMessage = null;

            Online = false;
        }
    }
}
