/*
 * This is the event data for ServiceReceived. It pairs the command topic and raw payload with the
 * ServiceType picked by the slave's OnBytesReceived.
 */
using TwinCAT.IoT;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class AlySPStorageSlaveServiceEventArgs : TcIoTNotificationEventArgs
    {
        /// <summary>
        /// The explicit numbers keep each value's integer stable even if members are reordered. The
        /// slave's router produces every one of these fourteen values.
        /// </summary>
        public enum ServiceType
        {
            Info = 0,
            Ping = 1,
            RecordStream = 2,
            DeleteRecords = 3,
            ControlRecord = 4,
            GetHistStream = 5,
            ChangeHistoricalState = 6,
            CancelHistoricalStream = 7,
            RestartHistoricalStream = 8,
            ChangeHistStream = 9,
            SetHistoricalProperties = 10,
            DeleteHistoricalRecording = 11,
            ReloadHistStreams = 12,

            Service_Msg = 13            
        }

        public ServiceType Type { get; }

        public AlySPStorageSlaveServiceEventArgs(string sender, ServiceType type, byte[] data) : base(sender, data)
        {
            Type = type;
        }
    }
}
