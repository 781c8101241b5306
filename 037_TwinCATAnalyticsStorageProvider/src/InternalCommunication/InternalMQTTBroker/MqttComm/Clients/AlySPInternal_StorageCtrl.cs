/*
 * Controller side of a storage instance identified by a Guid. It subscribes to description topics
 * under that instance's client topic and maps each arriving payload to an AlySPSlaveDataEventArgs
 * data type through OnDataReceived. It also publishes typed command objects as raw bytes. Each
 * Send method writes to a "/Services/.../Cmd" path that AlySPInternal_StorageSlave subscribes to,
 * and this class listens for the "/Desc", "/Services/RecordData/Desc" and
 * "/Services/ActiveHistoricalStreams/Desc" topics that the slave publishes. Both classes pass the
 * Guid's string form to their base as the client identification.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos;
    using TwinCAT.IoT.Communication;
    using TwinCAT.IoT.Communication.Client;
    using TwinCAT.IoT.Communication.Helper;

    public class AlySPInternal_StorageCtrl : AlySPInternal_ControllerEndpoint
    {
        public System.Guid StorageGuid { get; }

        /// <summary>
        /// The Guid is kept as StorageGuid and also passed to the base, as a string, as its client
        /// identification.
        /// </summary>
        public AlySPInternal_StorageCtrl(System.Guid storageSlaveGuid) : base(storageSlaveGuid.ToString())
        {
            StorageGuid = storageSlaveGuid;
        }

        public override int AddEndpointNotifications()
        {
            // The base subscriptions are added first and their result is discarded; only the
            // second AddNotification result is returned. The "+" part is the MQTT single-level
            // wildcard, so one subscription covers every historical stream.
            base.AddEndpointNotifications();
            string[] o_Notifications = new string[]
            {
                CreateClientTopic("/Desc"),
                CreateClientTopic("/Historical", "+", "/Bin/Tx/Desc"),
                CreateClientTopic("/Historical", "+", "/Bin/Tx/Symbols"),
                CreateClientTopic("/Historical", "+", "/Desc"),
                CreateClientTopic("/Services/RecordData/Desc"),
                CreateClientTopic("/Services/Statistic/Desc"),
                CreateClientTopic("/Services/ActiveHistoricalStreams/Desc"),
            };
            return base.AddNotification(o_Notifications);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // The base handling runs first. Fixed topics are compared by equality. Historical
            // topics carry a concrete stream part where the subscription has "+", so they are
            // matched by the "/Historical" prefix and then by suffix.
            base.OnBytesReceived(notification, data);

            if (notification == CreateClientTopic("/Desc"))
            {
                OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStorageDesc, data);
            }
            else if (notification.StartsWith(CreateClientTopic("/Historical")))
            {
                // Order matters: "/Bin/Tx/Desc" also ends with "/Desc", so it is tested before the
                // general branch. Otherwise a topic ending in ".../Bin/Tx/Desc" would be reported
                // as ReceivedStreamDescription instead of ReceivedHistStreamDesc. A historical
                // topic with any other ending raises nothing.
                if (notification.EndsWith("/Bin/Tx/Symbols"))
                {
                    OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStreamSymbolInfo, data);
                }
                else if (notification.EndsWith("/Bin/Tx/Desc"))
                {
                    OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedHistStreamDesc, data);
                }
                else if (notification.EndsWith("/Desc"))
                {
                    OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStreamDescription, data);
                }
            }
            else if (notification == CreateClientTopic("/Services/RecordData/Desc"))
            {
                OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedActiveRecordings, data);
            }
            else if (notification == CreateClientTopic("/Services/Statistic/Desc"))
            {
                OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStorageStatistics, data);
            }
            else if (notification == CreateClientTopic("/Services/ActiveHistoricalStreams/Desc"))
            {
                OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedActiveHistoricalStream, data);
            }
        }

        #region Send

        public int SendRecordDataCmd(TcIoTAlySPInternal_RecordData_Cmd cmd)
        {
            // Each command method does no serializing itself: it publishes the command's RawData
            // unchanged to a fixed command topic under this client and returns SendData's result.
            // Unlike the slave's description sends, it passes no extra flag.
            return base.SendData(CreateClientTopic("/Services/RecordData/Cmd"), cmd.RawData);
        }

        public int SendDeleteRecordsCmd(TcIoTAlySPInternal_DeleteRecords_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/DeleteRecords/Cmd"), cmd.RawData);
        }

        public int SendControlRecordsDataCmd(TcIoTAlySPInternal_ControlRecordData_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/ControlRecords/Cmd"), cmd.RawData);
        }

        public int SendReloadHistStreamDescCmd(TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/ReloadHistoricalStreams/Cmd"), cmd.RawData);
        }

        public int SendHistoricalDataCmd(TcIoTAlySPInternal_GetHistorical_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/GetHistoricalData/Cmd"), cmd.RawData);
        }

        /// <summary>
        /// The naming is crossed here: this sends to "ChangeHistoricalStream", which the slave maps
        /// to ChangeHistoricalState, while SendChangeHistoricalStreamCmd sends to
        /// "ChangeHistoricalData", which the slave maps to ChangeHistStream.
        /// </summary>
        public int ChangeHistStreamStateCmd(TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/ChangeHistoricalStream/Cmd"), cmd.RawData);
        }

        public int CancelHistStreamStateCmd(TcIoTAlySPInternal_CancelHistoricalStream_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/CancelHistoricalStream/Cmd"), cmd.RawData);
        }

        public int RestartHistoricalDataCmd(TcIoTAlySPInternal_RestartHistoricalStream_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/RestartHistoricalStream/Cmd"), cmd.RawData);
        }

        public int SendChangeHistoricalStreamCmd(TcIoTAlySPInternal_ChangeHistorical_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/ChangeHistoricalData/Cmd"), cmd.RawData);
        }

        public int SendDeleteHistoricalStreamCmd(TcIoTAlySPInternal_DeleteHistRecording_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/DeleteHistoricalStream/Cmd"), cmd.RawData);
        }

        /// <summary>
        /// The command type has no AlySPInternal prefix but is published the same way; the slave
        /// maps this topic to ServiceType.SetHistoricalProperties.
        /// </summary>
        public int SendSetHistoricalPropertiesCmd(TcIoTInternalSetHistoricalProperties_Cmd cmd)
        {
            return base.SendData(CreateClientTopic("/Services/SetHistoricalProperties/Cmd"), cmd.RawData);
        }
        #endregion
    }
}
