/*
 * This scopes the master client to one storage instance. StorageTopic is MainTopic plus the
 * storage GUID, and each command, description and message topic is that prefix plus one of the
 * fixed suffixes held in the fields. AddNotifications subscribes to the storage's description,
 * message and per-stream historical topics. OnBytesReceived then maps each incoming topic to a
 * SlaveData_Type and raises DataReceived. The Send methods publish a command's raw payload to the
 * matching command topic. CleanStorageConnection blocks until the retained messages under
 * StorageTopic are cleared, and it logs failures instead of throwing.
 */
using System;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition.Client;
using TwinCAT.IoT.Payload.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class AlySPInternalMaster_StorageCtrl : AlySPInternalMaster
    {
        public Guid StorageGuid { get; }
        /// <summary>
        /// StorageTopic is set once in the constructor, and every topic this class builds starts
        /// with it. Reassigning it changes both the topics that are subscribed and the topics that
        /// are matched.
        /// </summary>
        public string StorageTopic;
        //services
        protected string Service_Info = "/Services/Info";
        protected string Service_RecordStream = "/Services/RecordData/Cmd";
        protected string Service_DeleteRecords = "/Services/DeleteRecords/Cmd";
        protected string Service_ControlRecords = "/Services/ControlRecords/Cmd";
        protected string Service_GetHistStream = "/Services/GetHistoricalData/Cmd";
        protected string Service_SetHistoricalProperties = "/Services/SetHistoricalProperties/Cmd";
        protected string Service_ChangeHistoricalState = "/Services/ChangeHistoricalStream/Cmd";
        protected string Service_CancelHistoricalStream = "/Services/CancelHistoricalStream/Cmd";
        protected string Service_RestartHistoricalStream = "/Services/RestartHistoricalStream/Cmd";
        protected string Service_ChangeHistStream = "/Services/ChangeHistoricalData/Cmd";
        protected string Service_DeletehistoricalStream = "/Services/DeleteHistoricalStream/Cmd";
        protected string Service_ReloadHistStreamsCmd = "/Services/ReloadHistoricalStreams/Cmd";

        protected string Service_Msg = "/Services/Messages/Cmd";
        protected string Service_StorageSlaveMsg = "/Messages";

        //historical topic name
        protected string HistoricalTopicName = "/Historical";

        //historical symbols
        protected string SymbolTopic = "/Bin/Tx/Symbols";
        /// <summary>
        /// This suffix is the same string as Service_StorageSlaveDesc, and it is also the end of
        /// HistoricalStreamDescTopic. The order of the checks in OnBytesReceived depends on this.
        /// </summary>
        protected string StreamDescTopic = "/Desc";

        protected string HistoricalStreamDescTopic = "/Bin/Tx/Desc";

        //descriptions
        protected string Service_StorageSlaveDesc = "/Desc";
        protected string Service_RecordDataDesc = "/Services/RecordData/Desc";
        protected string Service_StatisticDesc = "/Services/Statistic/Desc";
        protected string Service_ActiveHistStreamDesc = "/Services/ActiveHistoricalStreams/Desc";

        #region Constructor
        /// <summary>
        /// Create new instance of AlySPInternalMaster_StorageCtrl, which is linked to the storage provider and a MQTT broker 
        /// </summary>
        public AlySPInternalMaster_StorageCtrl(TcIoTCommunication com, Guid storageSlaveGuid) : base(com)
        {
            StorageGuid = storageSlaveGuid;

            // The GUID's default ToString form, which is hyphenated hex digits, becomes a single
            // topic level below MainTopic.
            StorageTopic = CreateTopic(new string[] { MainTopic, StorageGuid.ToString() });
        }
        #endregion Constructor

        #region Methods
        #region Communication

        public void AddNotifications()
        {
            // Each "+" matches exactly one topic level: the message ID under Messages, or the
            // stream level under Historical.
            string[] topics = new string[]
            {
                CreateTopic(new string[] { StorageTopic, Service_StorageSlaveDesc }),
                CreateTopic(new string[] { StorageTopic, Service_StorageSlaveMsg,"+" }),
                CreateTopic(new string[] { StorageTopic, HistoricalTopicName, "+", HistoricalStreamDescTopic }),
                CreateTopic(new string[] { StorageTopic, HistoricalTopicName, "+", SymbolTopic }),
                CreateTopic(new string[] { StorageTopic, HistoricalTopicName, "+", StreamDescTopic }),
                CreateTopic(new string[] { StorageTopic, Service_RecordDataDesc }),
                CreateTopic(new string[] { StorageTopic, Service_StatisticDesc }),
                CreateTopic(new string[] { StorageTopic, Service_ActiveHistStreamDesc })
            };
            // All eight topics are subscribed with a single call. OnBytesReceived has a branch for
            // each of them.
            AddNotification(topics);
        }
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // The base handler runs before the routing below, so its processing happens whether or
            // not a branch matches.
            base.OnBytesReceived(notification, data);

            // The storage description is an exact match. A plain StartsWith would also catch the
            // longer topics beginning with StorageTopic plus "/Desc".
            if (notification == CreateTopic(new string[] { StorageTopic, Service_StorageSlaveDesc }))
            {
                OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStorageDesc, data);
            }
            else if (notification.StartsWith(CreateTopic(new string[] { StorageTopic, Service_StorageSlaveMsg })))
            {
                // This is a prefix match because each message sits under its own ID level, as
                // published by sendMessage and blanked by ClearEventMessage.
                OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStorageMessage, data);
            }
            else if (notification.StartsWith(CreateTopic(new string[] { StorageTopic, HistoricalTopicName })))
            {
                // Inside the historical subtree, the suffix alone picks the type. A topic under
                // Historical that ends in none of the three suffixes raises no event.
                if (notification.EndsWith(SymbolTopic))
                {
                    OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStreamSymbolInfo, data);
                }
                else if (notification.EndsWith(HistoricalStreamDescTopic))
                {
                    OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedHistStreamDesc, data);
                }
                else if (notification.EndsWith(StreamDescTopic))
                {
                    // This branch is reached only for topics ending in "/Desc" but not
                    // "/Bin/Tx/Desc". The longer suffix has to be tested first because it also
                    // ends in "/Desc".
                    OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStreamDescription, data);
                }
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_RecordDataDesc }))
            {
                // The remaining description topics are exact matches. Any topic that matches no
                // branch is dropped without an event.
                OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedActiveRecordings, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_StatisticDesc }))
            {
                OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStorageStatistics, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_ActiveHistStreamDesc }))
            {
                OnDataReceived(notification, AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedActiveHistoricalStream, data);
            }
        }

        #region Send
        public int SendRecordDataCmd(TcIoTAlySPInternal_RecordData_Cmd cmd)
        {
            // Each Send method publishes to StorageTopic plus one command suffix, with no retain
            // flag, and returns SendData's integer result unchanged.
            return SendData(CreateTopic(new string[] { StorageTopic, Service_RecordStream }), cmd.RawData);
        }
        public int SendDeleteRecordsCmd(TcIoTAlySPInternal_DeleteRecords_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_DeleteRecords }), cmd.RawData);
        }
        public int SendControlRecordsDataCmd(TcIoTAlySPInternal_ControlRecordData_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_ControlRecords }), cmd.RawData);
        }

        public int SendReloadHistStreamDescCmd(TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_ReloadHistStreamsCmd }), cmd.RawData);
        }
        public int SendHistoricalDataCmd(TcIoTAlySPInternal_GetHistorical_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_GetHistStream }), cmd.RawData);
        }

        public int ChangeHistStreamStateCmd(TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_ChangeHistoricalState }), cmd.RawData);
        }

        public int CancelHistStreamStateCmd(TcIoTAlySPInternal_CancelHistoricalStream_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_CancelHistoricalStream }), cmd.RawData);
        }

        public int RestartHistoricalDataCmd(TcIoTAlySPInternal_RestartHistoricalStream_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_RestartHistoricalStream }), cmd.RawData);
        }

        public int SendChangeHistoricalStreamCmd(TcIoTAlySPInternal_ChangeHistorical_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_ChangeHistStream }), cmd.RawData);
        }

        public int SendDeleteHistoricalStreamCmd(TcIoTAlySPInternal_DeleteHistRecording_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_DeletehistoricalStream }), cmd.RawData);
        }

        public int SendSetHistoricalPropertiesCmd(TcIoTInternalSetHistoricalProperties_Cmd cmd)
        {
            return SendData(CreateTopic(new string[] { StorageTopic, Service_SetHistoricalProperties }), cmd.RawData);
        }
        #endregion Send

        public int SendPing(AlySPPing_InternalDesc pingDesc)
        {
            // This method hides the base SendPing and targets StorageTopic plus "/Ping". Calls
            // made through an AlySPInternalMaster reference still reach the base version, which
            // pings MainTopic.
            return SendData(CreateTopic(new string[] { StorageTopic, Service_Ping }), pingDesc.RawData);
        }

        public void CleanStorageConnection()
        {
            try
            {
                // Wait blocks the caller for the two-second listening window plus 20 ms per
                // retained topic. Wait wraps task failures in an AggregateException, so the
                // message logged below is the aggregate's message.
                cleanTopics(StorageTopic).Wait();
            }
            catch (Exception e)
            {
                // The failure is only logged at debug level, so callers continue as though the
                // clean had succeeded.
                Logger.ASP_Logging.LogStorageDebug("Error cleaning internal storage Topics: " + e.Message + ".");
            }
        }

        #endregion Communication
        #endregion Methods
    }
}
