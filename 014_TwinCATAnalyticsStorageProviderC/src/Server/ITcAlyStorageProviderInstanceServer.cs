/*
 * Adds a server side to the instance client. It publishes and clears event messages for general,
 * storage and rule-engine scopes, publishes descriptions of storage, brokers, templates,
 * auto-start, cleanup, historical streams and pipelines, and registers service notifications.
 * Incoming service requests surface through ServiceReceived. All publish members are synchronous
 * and return an int.
 */
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Msg;

namespace TwinCAT.Analytics.StorageProvider.Communication.Server
{
    public interface ITcAlyStorageProviderInstanceServer : ITcAlyStorageProviderInstanceClient
    {
        #region Events

        event EventHandler<StorageProviderInstanceServiceEventArgs>? ServiceReceived;

        #endregion Events


        #region Publish

        /// <summary>
        /// One overload builds the message from id, severity and text; the other takes a prebuilt
        /// message.
        /// </summary>
        int SendEventMessage(UInt32 id, MessageSeverity severity, string message);

        int SendEventMessage(TcIoTAlySPEvent_Msg msg);

        int SendStorageEventMessage(TcIoTAlySPEvent_StorageMsg storageMsg, UInt32 iD);

        int SendRuleEngineEventMessage(TcIoTAlySPEvent_Msg msg);

        /// <summary>
        /// Clear methods take a maxMsgCount bound and an id; the storage variant also needs the
        /// storage key.
        /// </summary>
        int ClearEventMessage(int maxMsgCount, UInt32 id);

        int ClearStorageEventMessage(int maxMsgCount, string storageGuid, UInt32 id);

        int ClearRuleEngineEventMessage(int maxMsgCount, UInt32 id);

        int AddStorageProviderServiceNotification();

        int AddHistoricalControlServiceNotifications(string storageGuid);

        int SendRecordDataServiceDescription(TcIoTAlySPRecordData_Desc desc);

        /// <summary>
        /// Storage keys are strings here, in ClearStorageEventMessage and in
        /// AddHistoricalControlServiceNotifications, but Guids in the auto-start and cleanup
        /// methods, so callers must convert between the two.
        /// </summary>
        int SendStorageDescription(AlySPStorageSlave_Desc storageDescription, string storageGuid);

        int SendBrokerDescription(Guid brokerGuid, AlySPBroker_Desc brokerDesc);

        int SendRecordingTemplate(Guid templateGuid, TcIoTAlySPRecordingTemplate_Desc templateDesc);

        int SendAutoStartDescription(Guid storageGuid, Guid autoStartGuid, TcIoTAlySPAutoStartRecording_Desc autoStartRecording);

        int SendCleanupDescription(Guid storageGuid, Guid cleanupKey, TcIoTAlySPCleanup_Desc desc);

        int SendActiveHistoricalStreamsDescription(TcIoTAlySPActiveHistStreams_Desc desc);

        int SendPipelineDesc(TcIoTAlySPRuleEnginePipeline_Desc desc);

        /// <summary>
        /// Counterpart to SendPipelineDesc, addressed by the pipeline Guid alone.
        /// </summary>
        int ClearPipelineDesc(Guid pipeline);

        /// <summary>
        /// Unlike the other members, this one takes a raw topic and bytes rather than a typed
        /// descriptor.
        /// </summary>
        int PublishPipelineConfig(string topic, byte[] data);


        #endregion Publish
    }
}
