/*
 * Holds the topic strings for MQTT cleanup communication: a Root without a leading slash plus
 * service suffixes. The suffixes start with "/" and end in "/Cmd" for commands or "/Desc" for
 * descriptions.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Topics
{
    public static class CleanupTopics
    {
        /// <summary>
        /// The root defines the top hierarchy of topics related to a storage provider.
        /// </summary>
        public const string Root = "Cleanup";
        #region Topics for Cleanup communication

        /// <summary>
        /// Same text as StorageTopics.Service_StorageSlaveDesc, so these constants alone cannot
        /// tell a cleanup slave description from a storage one.
        /// </summary>
        public const string Service_CleanupSlaveDesc = "/Desc";
        public const string Service_ConfigureCleanup = "/Services/Configure/Cmd";
        public const string Service_StartCleanup = "/Services/Start/Cmd";
        public const string Service_StopCleanup = "/Services/Stop/Cmd";
        public const string Service_DeleteCleanup = "/Services/Delete/Cmd";
        public const string Service_UpdateCleanup = "/Services/Update/Cmd";
        public const string Service_PublishAck = "/Services/PublishAck/Cmd";
        public const string Service_CleanupDesc = "/Services/Cleanup";
        public const string Service_ActiveRecords = "/Services/ActiveRecords/Desc";
        public const string Service_AvailableRecordings = "/Services/AvailableRecordings/Desc";
        #endregion
    }
}
