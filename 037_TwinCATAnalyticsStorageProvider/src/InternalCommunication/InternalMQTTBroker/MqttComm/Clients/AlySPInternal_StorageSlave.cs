/*
 * Storage-instance side of the same topic scheme. It subscribes to every command topic the
 * controller publishes to, plus "/Services/Info" and the Service_Msg topic, and turns each
 * arriving payload into a ServiceReceived event with the matching ServiceType. In the other
 * direction it publishes description payloads that the controller listens to. It derives from
 * AlySPInternal_ReceiverEndpoint and calls the base versions first, so the same instance keeps the
 * ping subscriptions, the Ping events and the per-ID trace messages.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
    using TwinCAT.IoT.Communication;
    using TwinCAT.IoT.Communication.Client;
    using TwinCAT.IoT.Communication.Helper;

    public class AlySPInternal_StorageSlave : AlySPInternal_ReceiverEndpoint
    {
        public System.Guid StorageGuid { get; }

        /// <summary>
        /// The Guid's string form is the client identification given to the base. A controller
        /// built with the same Guid passes the same string.
        /// </summary>
        public AlySPInternal_StorageSlave(System.Guid storageSlaveGuid) : base(storageSlaveGuid.ToString())
        {
            StorageGuid = storageSlaveGuid;
        }

        public override int AddEndpointNotifications()
        {
            // The receiver's two ping subscriptions are added first and that result is discarded;
            // then the thirteen command topics are added, and only the second AddNotification
            // result is returned.
            base.AddEndpointNotifications();
            string[] o_Notifications = new string[]
            {
                CreateClientTopic("/Services/RecordData/Cmd"),
                CreateClientTopic("/Services/Info"),
                CreateClientTopic("/Services/GetHistoricalData/Cmd"),
                CreateClientTopic("/Services/ChangeHistoricalStream/Cmd"),
                CreateClientTopic("/Services/CancelHistoricalStream/Cmd"),
                CreateClientTopic("/Services/RestartHistoricalStream/Cmd"),
                CreateClientTopic("/Services/ChangeHistoricalData/Cmd"),
                CreateClientTopic("/Services/DeleteHistoricalStream/Cmd"),
                CreateClientTopic("/Services/DeleteRecords/Cmd"),
                CreateClientTopic(Service_Msg),
                CreateClientTopic("/Services/ControlRecords/Cmd"),
                CreateClientTopic("/Services/ReloadHistoricalStreams/Cmd"),
                CreateClientTopic("/Services/SetHistoricalProperties/Cmd"),
            };
            return base.AddNotification(o_Notifications);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // The base runs first, so a ping topic raises its Ping event there. Every branch below
            // then uses exact equality, so a topic that matches none of the thirteen subscriptions
            // raises no further event. Each branch passes the raw bytes through without parsing
            // them.
            base.OnBytesReceived(notification, data);

            if (notification == CreateClientTopic("/Services/RecordData/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.RecordStream, data);
            }
            else if (notification == CreateClientTopic("/Services/Info"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.Info, data);
            }
            else if (notification == CreateClientTopic("/Services/GetHistoricalData/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.GetHistStream, data);
            }
            else if (notification == CreateClientTopic("/Services/ChangeHistoricalStream/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistoricalState, data);
            }
            else if (notification == CreateClientTopic("/Services/CancelHistoricalStream/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CancelHistoricalStream, data);
            }
            else if (notification == CreateClientTopic("/Services/RestartHistoricalStream/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.RestartHistoricalStream, data);
            }
            else if (notification == CreateClientTopic("/Services/ChangeHistoricalData/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistStream, data);
            }
            else if (notification == CreateClientTopic("/Services/DeleteHistoricalStream/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteHistoricalRecording, data);
            }
            else if (notification == CreateClientTopic("/Services/DeleteRecords/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteRecords, data);
            }
            else if (notification == CreateClientTopic(Service_Msg))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.Service_Msg, data);
            }
            else if (notification == CreateClientTopic("/Services/ControlRecords/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ControlRecord, data);
            }
            else if (notification == CreateClientTopic("/Services/ReloadHistoricalStreams/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ReloadHistStreams, data);
            }
            else if (notification == CreateClientTopic("/Services/SetHistoricalProperties/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.SetHistoricalProperties, data);
            }
        }

        #region Send

        /// <summary>
        /// Publishes the raw description to the "/Desc" topic, which the controller maps to
        /// ReceivedStorageDesc. Like all three description sends here, it passes the extra true
        /// flag; it returns SendData's result.
        /// </summary>
        public int SendSlaveInstanceDescription(byte[] desc)
        {
            return base.SendData(CreateClientTopic("/Desc"), desc, true);
        }

        /// <summary>
        /// This overload forwards the description's RawData to the byte-array version.
        /// </summary>
        public int SendSlaveInstanceDescription(AlysSPSlave_InternalDesc desc)
        {
            return this.SendSlaveInstanceDescription(desc.RawData);
        }

        /// <summary>
        /// The controller reports this topic as ReceivedActiveRecordings.
        /// </summary>
        public int SendRecordDataDescription(AlySPRecordData_InternalDesc desc)
        {
            return base.SendData(CreateClientTopic("/Services/RecordData/Desc"), desc.RawData, true);
        }

        /// <summary>
        /// The controller reports this topic as ReceivedActiveHistoricalStream.
        /// </summary>
        public int SendActiveHistoricalStreamDescription(AlySPActiveHistoricalStream_InternalDesc desc)
        {
            return base.SendData(CreateClientTopic("/Services/ActiveHistoricalStreams/Desc"), desc.RawData, true);
        }
        #endregion
    }
}
