/*
 * This is the event data for DataReceived. It pairs the notification topic and raw payload, passed
 * to the base arguments, with the category chosen by the controller's OnBytesReceived.
 */
using TwinCAT.IoT;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class AlySPStorageSlaveDataEventArgs : TcIoTNotificationEventArgs
    {
        /// <summary>
        /// Each value except defaultData corresponds to one branch of the controller's
        /// OnBytesReceived, which never selects defaultData.
        /// </summary>
        public enum SlaveData_Type
        {
            defaultData,
            ReceivedStorageDesc,
            ReceivedStorageMessage,
            ReceivedHistStreamDesc,
            ReceivedActiveRecordings,
            ReceivedStorageStatistics,
            ReceivedStreamSymbolInfo,
            ReceivedStreamDescription,
            ReceivedActiveHistoricalStream
        }

        public SlaveData_Type Type { get; }

        public AlySPStorageSlaveDataEventArgs(string notification, SlaveData_Type type, byte[] data) : base(notification, data)
        {
            Type = type;
        }
    }
}
