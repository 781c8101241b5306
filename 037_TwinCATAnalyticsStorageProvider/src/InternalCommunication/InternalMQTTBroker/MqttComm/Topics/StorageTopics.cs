/*
 * Holds topic suffixes for storage provider MQTT communication. The service topics end in "/Cmd"
 * for commands or "/Desc" for descriptions, and the history suffixes are listed apart from them.
 * Each value starts with "/" so it can follow another topic part.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Topics
{
    public static class StorageTopics
    {
        #region Topics for communication
        public const string Service_Info = "/Services/Info";
        public const string Service_RecordStream = "/Services/RecordData/Cmd";
        public const string Service_DeleteRecords = "/Services/DeleteRecords/Cmd";
        public const string Service_ControlRecords = "/Services/ControlRecords/Cmd";
        public const string Service_GetHistStream = "/Services/GetHistoricalData/Cmd";
        public const string Service_SetHistoricalProperties = "/Services/SetHistoricalProperties/Cmd";
        public const string Service_ChangeHistoricalState = "/Services/ChangeHistoricalStream/Cmd";
        public const string Service_CancelHistoricalStream = "/Services/CancelHistoricalStream/Cmd";
        public const string Service_RestartHistoricalStream = "/Services/RestartHistoricalStream/Cmd";
        public const string Service_ChangeHistStream = "/Services/ChangeHistoricalData/Cmd";
        public const string Service_DeleteHistoricalStream = "/Services/DeleteHistoricalStream/Cmd";
        public const string Service_ReloadHistStreamsCmd = "/Services/ReloadHistoricalStreams/Cmd";
        public const string Service_Msg = "/Services/Messages/Cmd";

        /// <summary>
        /// Service_StorageSlaveDesc and StreamDescTopic share the value "/Desc", so any difference
        /// between those topics must come from the parts placed before them.
        /// </summary>
        public const string Service_StorageSlaveDesc = "/Desc";
        public const string Service_RecordDataDesc = "/Services/RecordData/Desc";
        public const string Service_StatisticDesc = "/Services/Statistic/Desc";
        public const string Service_ActiveHistStreamDesc = "/Services/ActiveHistoricalStreams/Desc";
        
        // History
        public const string HistoricalTopicName = "/Historical";
        /// <summary>
        /// These history suffixes begin with "/Bin/Tx", unlike the service topics above;
        /// HistoricalStreamDescTopic is the binary description counterpart of StreamDescTopic.
        /// </summary>
        public const string SymbolTopic = "/Bin/Tx/Symbols";
        public const string StreamDescTopic = "/Desc";
        public const string HistoricalStreamDescTopic = "/Bin/Tx/Desc";
        #endregion
    }
}
