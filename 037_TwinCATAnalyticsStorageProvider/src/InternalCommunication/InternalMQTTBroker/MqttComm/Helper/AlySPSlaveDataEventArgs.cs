/*
 * Event data for messages an internal controller endpoint receives. It passes the topic and the
 * raw bytes to the base notification arguments and adds a Type that tells handlers how to read the
 * bytes.
 */
using System;

using Newtonsoft.Json.Linq;

using TwinCAT.IoT;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper
{
    public class AlySPSlaveDataEventArgs : TcIoTNotificationEventArgs
    {
        public SlaveDataType Type { get; }

        public AlySPSlaveDataEventArgs(string notification, SlaveDataType type, byte[] data) : base(notification, data)
        {
            this.Type = type;
        }

        /// <summary>
        /// defaultData comes first and so is the enum's default value 0. The controller endpoints
        /// shown raise ReceivedSlaveMessage, ReceivedCleanupDesc and ReceivedCleanupSlaveDesc.
        /// </summary>
        public enum SlaveDataType
        {
            defaultData,

            ReceivedSlaveMessage,
            ReceivedStorageDesc,
            ReceivedHistStreamDesc,
            ReceivedActiveRecordings,
            ReceivedStorageStatistics,
            ReceivedStreamSymbolInfo,
            ReceivedStreamDescription,
            ReceivedActiveHistoricalStream,

            ReceivedCleanupDesc,
            ReceivedCleanupSlaveDesc
        }
    }
}
