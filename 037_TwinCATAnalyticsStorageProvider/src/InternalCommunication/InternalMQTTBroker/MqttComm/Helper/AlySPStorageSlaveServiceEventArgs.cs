/*
 * Event data for service requests reaching an internal receiving endpoint. It carries the topic
 * and raw payload through the base notification arguments, plus a ServiceType that says which
 * service was requested.
 */
using System;

using TwinCAT.IoT;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper
{
    public class AlySPStorageSlaveServiceEventArgs : TcIoTNotificationEventArgs
    {
        public ServiceType Type { get; }

        public AlySPStorageSlaveServiceEventArgs(string sender, ServiceType type, byte[] data) : base(sender, data)
        {
            this.Type = type;
        }

        public enum ServiceType
        {
            /// <summary>
            /// Info is the first member and so the enum's default value 0.
            /// </summary>
            Info,
            Ping,

            RecordStream,
            DeleteRecords,
            ControlRecord,
            GetHistStream,
            ChangeHistoricalState,
            CancelHistoricalStream,
            RestartHistoricalStream,
            ChangeHistStream,
            SetHistoricalProperties,
            DeleteHistoricalRecording,
            ReloadHistStreams,

            Service_Msg,

            /// <summary>
            /// These cleanup values are the ones the cleanup client's dispatch assigns, one per
            /// subscribed command or description topic. Their order here differs from that
            /// dispatch, which ends with AvailableRecordings rather than Delete.
            /// </summary>
            CleanupConfigure,
            CleanupStart,
            CleanupStop,
            CleanupUpdate,
            CleanupPublishAck,
            CleanupActiveRecords,
            CleanupAvailableRecordings,
            CleanupDelete
        }
    }
}
