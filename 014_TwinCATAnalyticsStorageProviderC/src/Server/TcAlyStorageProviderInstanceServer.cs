using System;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Msg;
using TwinCAT.IoT.Definition;
using ServiceType = TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType;
using Topics = TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceTopics;

namespace TwinCAT.Analytics.StorageProvider.Communication.Server
{
    /// <summary>
    /// Server side of a storage provider instance: publishes the descriptions and messages that
    /// the instance clients read under MainTopic/TcAnalyticsStorageProvider/{ProviderGuid}, and
    /// raises <see cref="ServiceReceived"/> for the commands the clients send to its service
    /// topics. Descriptions are retained; an empty payload (null description) removes one.
    /// Methods return the int status codes of the client base (0 on success).
    /// </summary>
    public class TcAlyStorageProviderInstanceServer : TcAlyStorageProviderInstanceClient, ITcAlyStorageProviderInstanceServer
    {
        /// <summary>
        /// The command topics below the instance topic and the service each one stands for; '+'
        /// stands for one topic level.
        /// </summary>
        private static readonly (string Topic, ServiceType Type)[] ServiceTopics =
        {
            (Topics.RecordDataCmd, ServiceType.Service_RecordData),
            (Topics.GetHistoricalDataCmd, ServiceType.Service_GetHistoricalData),
            (Topics.GetProcessedDataCmd, ServiceType.Service_GetPreprocessedData),
            (Topics.ConfigurationCmd, ServiceType.Service_Configuration),
            (Topics.ResetCmd, ServiceType.Service_Reset),
            (Topics.MessagesCmd, ServiceType.Service_Messages),
            (Topics.InfoCmd, ServiceType.Service_Info),
            (Topics.DeleteCmd, ServiceType.Service_Delete),
            (Topics.LoggerCmd, ServiceType.Service_Logger),
            (Topics.CancelCmd, ServiceType.Service_Cancel),
            (Topics.ReadStreamRecordsCmd, ServiceType.Service_ReadStreamRecords),
            (Topics.ReadHistoricalStreamsCmd, ServiceType.Service_ReadHistoricalStreams),
            (Topics.SetGetHistoricalDataStateCmd, ServiceType.Service_SetGetHistoricalDataState),
            (Topics.ReloadHistoricalStreamsCmd, ServiceType.Service_ReloadHistStreams),
            (Topics.RuleEnginePipelinesCmd, ServiceType.Service_RuleEnginePipelineCmd),
            (Topics.StorageControlCmd, ServiceType.Service_StorageControlCmd),
            (Topics.BrokerInfoCmd, ServiceType.Service_BrokerInfoCmd),
            (Topics.RecordingTemplateCmd, ServiceType.Service_RecordingTemplateCmd),
            (Topics.AutoStartRecordingsCmd, ServiceType.Service_AutoStartRecordingCmd),
            (Topics.GetTargetInfoCmd, ServiceType.Service_GetTargetInfo),
            (Topics.SetHistoricalPropertiesCmd, ServiceType.Service_SetHistoricalProperties),
            (Topics.ReconnectInternalCommCmd, ServiceType.Service_ReconnectInternalComm),
            (Topics.GetSystemGuidHistoryCmd, ServiceType.Service_GetSystemGuidHistory),
            (Topics.DeleteSystemGuidHistoryCmd, ServiceType.Service_DeleteSystemGuidHistory),
            (Topics.CleanupControlCmd, ServiceType.Service_CleanupControlCmd),
        };

        public TcAlyStorageProviderInstanceServer(ITcIoTClientInstanceFactory clientFactory) : base(clientFactory)
        {
        }

        public event EventHandler<StorageProviderInstanceServiceEventArgs> ServiceReceived;

        /// <summary>
        /// The server's callers check <see cref="TcIoTClientBase.Connected"/> right after Init, so
        /// Init connects the server whatever its flags.
        /// </summary>
        protected override void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            base._Init(communication, identifier);
            if (!Connected)
                Connect();
        }

        #region Messages
        public int SendEventMessage(uint id, MessageSeverity severity, string message)
        {
            using (var msg = new TcIoTAlySPEvent_Msg(false) { ID = id, Severity = severity, Timestamp = DateTime.Now, Message = message })
            {
                return SendEventMessage(msg);
            }
        }

        /// <summary>
        /// One retained topic per message ID, so a message replaces the one with the same ID.
        /// </summary>
        public int SendEventMessage(TcIoTAlySPEvent_Msg msg) => SendData(CreateTopic(WorkTopic, Topics.Messages, msg.ID.ToString()), msg.RawData, true);

        public int SendStorageEventMessage(TcIoTAlySPEvent_StorageMsg storageMsg, uint iD) =>
            SendData(CreateTopic(WorkTopic, Topics.Slaves, storageMsg.StorageGuid.ToString(), Topics.Messages, iD.ToString()), storageMsg.RawData, true);

        public int SendRuleEngineEventMessage(TcIoTAlySPEvent_Msg msg) =>
            SendData(CreateTopic(WorkTopic, Topics.RuleEngine, Topics.Messages, msg.ID.ToString()), msg.RawData, true);

        public int ClearEventMessage(int maxMsgCount, uint id) => ClearMessages(CreateTopic(WorkTopic, Topics.Messages), maxMsgCount, id);

        public int ClearStorageEventMessage(int maxMsgCount, string storageGuid, uint id) =>
            ClearMessages(CreateTopic(WorkTopic, Topics.Slaves, storageGuid, Topics.Messages), maxMsgCount, id);

        public int ClearRuleEngineEventMessage(int maxMsgCount, uint id) => ClearMessages(CreateTopic(WorkTopic, Topics.RuleEngine, Topics.Messages), maxMsgCount, id);

        /// <summary>
        /// id &gt; 0 removes that retained message; id 0 removes the IDs 1 to maxMsgCount and
        /// returns the first failing code (0 if all were sent).
        /// </summary>
        private int ClearMessages(string messagesTopic, int maxMsgCount, uint id)
        {
            if (id > 0)
                return SendData(CreateTopic(messagesTopic, id.ToString()), Array.Empty<byte>(), true);

            int result = 0;
            for (int i = 1; i <= maxMsgCount; i++)
            {
                int res = SendData(CreateTopic(messagesTopic, i.ToString()), Array.Empty<byte>(), true);
                if (result == 0)
                    result = res;
            }
            return result;
        }
        #endregion

        #region Service notifications
        /// <summary>
        /// Subscribes the command topics of all services of this instance.
        /// </summary>
        public int AddStorageProviderServiceNotification() =>
            AddNotification(ServiceTopics.Select(s => CreateTopic(WorkTopic, s.Topic)).ToArray());

        /// <summary>
        /// Subscribes the cancel and historical state commands of one storage, sent to the
        /// instance topic named by the storage GUID instead of the provider GUID.
        /// </summary>
        public int AddHistoricalControlServiceNotifications(string storageGuid)
        {
            string storageTopic = CreateTopic(MainTopic, StorageProviderName, storageGuid);
            return AddNotification(new[] { CreateTopic(storageTopic, Topics.CancelCmd), CreateTopic(storageTopic, Topics.SetGetHistoricalDataStateCmd) });
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);

            foreach (var service in ServiceTopics)
            {
                if (EndsWithTopic(notification, service.Topic))
                {
                    OnServiceReceived(notification, service.Type, data);
                    return;
                }
            }
        }

        protected virtual void OnServiceReceived(string topic, ServiceType type, byte[] data)
        {
            ServiceReceived?.Invoke(this, new StorageProviderInstanceServiceEventArgs(topic, type, data));
        }

        /// <summary>
        /// True if the last levels of the topic are the levels of the pattern ('+' matches any
        /// one level), e.g. "A/RuleEnginePipelines/p1/Cmd" ends with "/RuleEnginePipelines/+/Cmd".
        /// </summary>
        private static bool EndsWithTopic(string topic, string pattern)
        {
            string[] patternLevels = pattern.Trim('/').Split('/');
            string[] topicLevels = topic.Split('/');
            int start = topicLevels.Length - patternLevels.Length;
            if (start < 0)
                return false;
            for (int i = 0; i < patternLevels.Length; i++)
            {
                if (patternLevels[i] != "+" && patternLevels[i] != topicLevels[start + i])
                    return false;
            }
            return true;
        }
        #endregion

        #region Descriptions
        public int SendRecordDataServiceDescription(TcIoTAlySPRecordData_Desc desc) => SendDescription(CreateTopic(WorkTopic, Topics.RecordDataDesc), desc);

        public int SendStorageDescription(AlySPStorageSlave_Desc storageDescription, string storageGuid) =>
            SendDescription(CreateTopic(WorkTopic, Topics.Slaves, storageGuid, Topics.Desc), storageDescription);

        public int SendBrokerDescription(Guid brokerGuid, AlySPBroker_Desc brokerDesc) =>
            SendDescription(CreateTopic(WorkTopic, Topics.Brokers, brokerGuid.ToString()), brokerDesc);

        public int SendRecordingTemplate(Guid templateGuid, TcIoTAlySPRecordingTemplate_Desc templateDesc) =>
            SendDescription(CreateTopic(WorkTopic, Topics.RecordingTemplateDesc, templateGuid.ToString()), templateDesc);

        public int SendAutoStartDescription(Guid storageGuid, Guid autoStartGuid, TcIoTAlySPAutoStartRecording_Desc autoStartRecording) =>
            SendDescription(CreateTopic(WorkTopic, Topics.Slaves, storageGuid.ToString(), Topics.AutoStartRecordingsDesc, autoStartGuid.ToString()), autoStartRecording);

        public int SendCleanupDescription(Guid storageGuid, Guid cleanupKey, TcIoTAlySPCleanup_Desc desc) =>
            SendDescription(CreateTopic(WorkTopic, Topics.Slaves, storageGuid.ToString(), Topics.Cleanup, cleanupKey.ToString(), Topics.Desc), desc);

        public int SendActiveHistoricalStreamsDescription(TcIoTAlySPActiveHistStreams_Desc desc) =>
            SendDescription(CreateTopic(WorkTopic, Topics.ActiveHistoricalStreamsDesc), desc);

        public int SendPipelineDesc(TcIoTAlySPRuleEnginePipeline_Desc desc) => SendDescription(PipelineDescTopic(desc.Pipeline), desc);

        public int ClearPipelineDesc(Guid pipeline) => SendDescription(PipelineDescTopic(pipeline), null);

        /// <summary>
        /// Not retained: the client drops the subscription of this topic on the first reply.
        /// </summary>
        public int PublishPipelineConfig(string topic, byte[] data) => SendData(topic, data);

        private string PipelineDescTopic(Guid pipeline) => CreateTopic(WorkTopic, Topics.RuleEnginePipelines, pipeline.ToString(), Topics.Desc);

        private int SendDescription(string topic, IJsonPayload desc) => SendData(topic, desc?.RawData ?? Array.Empty<byte>(), true);
        #endregion
    }
}
