/*
 * Client-side layer over the communication base. It adds a storage identity, shutdown and message
 * events, and the abstract operations a client must implement for sending messages and slave
 * instance descriptions. GetCommunication builds an instance through the base factory and stamps
 * it with the storage Guid. The four trace hooks all write through the storage debug log, each
 * with a level prefix.
 */
using System;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;


namespace TwinCAT.Analytics.StorageProvider.InternalComm
{
    public abstract class InternalCommunication_ClientBase : InternalCommunication_Base
    {

        #region Event + Delegates
        public event EventHandler<ShutdownEventArgs> ShutdownReceived;
        public event EventHandler<MsgEventArgs> MsgReceived;
        #endregion

        #region Properties
        public Guid StorageGuid { get; private set; }

        /// <summary>
        /// Starts enabled. DisableShutdownMonitoring is the only way to change it, and nothing here
        /// turns it back on.
        /// </summary>
        public bool ShutdownMonitoringEnabled { get; private set; } = true;
        #endregion properties

        #region Methods public

        public abstract void InitializeCommunication(string commSettings);

        public void DisableShutdownMonitoring()
        {
            this.ShutdownMonitoringEnabled = false;
        }

        public abstract int ClearEventMessage(int maxMessageCount, uint messageID);

        public abstract int sendMessage(uint idx, InternalCommunicationTraceSeverity severity, DateTime timestamp, string message);

        public abstract int SendSlaveInstanceDescription(DateTime timestamp, SlaveStatus status, string statusMessage);

        public abstract int DeleteSlaveInstanceDescription();

        #endregion Methods



        #region Methods protected


        /// <summary>
        /// Returns null when the base factory fails, and then no Guid is assigned. Otherwise
        /// StorageGuid is set after the log mode and before the object reaches the caller.
        /// </summary>
        protected static T GetCommunication<T>(Guid storageGuid, ProviderSetting.DebugLogmodes logMode, Enums.CommunicationType communicationType = Enums.CommunicationType.InternalMQTTBroker) where T : InternalCommunication_ClientBase
        {
            var communication = CreateCommunication<T>(communicationType, logMode);

            communication?.SetStorageGuid(storageGuid);
            return communication;
        }

        private void SetStorageGuid(Guid storageGuid)
        {
            this.StorageGuid = storageGuid;
        }

        protected void OnShutdownReceived(object sender, ShutdownEventArgs e)
        {
            this.ShutdownReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// Wraps the command in a new MsgEventArgs on each call; nothing is raised if there are no
        /// subscribers.
        /// </summary>
        protected void OnMsgReceived(object sender, TcIoTAlySPMessages_Cmd cmd)
        {
            this.MsgReceived?.Invoke(sender, new MsgEventArgs(cmd: cmd));
        }


        /// <summary>
        /// Every level, including Error and Warning, is written with LogStorageDebug; the level
        /// appears only in the message prefix.
        /// </summary>
        protected override void LogTraceError(string message)
        {
            ASP_Logging.LogStorageDebug("MQTT Communication: [Error] " + message, "", "");
        }

        protected override void LogTraceWarning(string message)
        {
            ASP_Logging.LogStorageDebug("MQTT Communication: [Warning] " + message, "", "");
        }

        protected override void LogTraceDebug(string message)
        {
            ASP_Logging.LogStorageDebug("Internal MQTT Communication: [Debug] " + message, "", "");
        }

        protected override void LogTraceInfo(string message)
        {
            ASP_Logging.LogStorageDebug("Internal MQTT Communication: [Info] " + message, "", "");
        }
        #endregion Methods

    }
}
