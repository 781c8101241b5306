/*
 * Declares the sending side of the cleanup channel. Subclasses implement the Send methods that
 * deliver cleanup commands, acknowledgements and record ID sets. Incoming cleanup descriptions and
 * internal messages arrive through protected raise helpers that feed the two public events.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.Communication_Base;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using static TwinCAT.Analytics.StorageProvider.Settings.ProviderSetting;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication
{
    public abstract class CleanupComm_Server : InternalCommunication_ServerBase
    {
        /// <summary>
        /// Only forwards to the base constructor, which stores the storage GUID and applies the log
        /// mode.
        /// </summary>
        public CleanupComm_Server(Guid storageGuid, DebugLogmodes logmode) : base(storageGuid, logmode)
        { }

        public abstract void SendConfigureCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo);
        public abstract void SendStartCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo);
        public abstract void SendStopCleanup(Guid cleanupKey);
        public abstract void SendDeleteCleanup(Guid cleanupKey);
        public abstract void SendUpdateCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo);
        /// <summary>
        /// acknowledged defaults to true, so a caller must pass false explicitly to send a negative
        /// acknowledgement.
        /// </summary>
        public abstract void SendPublishAck(Guid cleanupKey, string resultTopic, bool acknowledged = true);

        /// <summary>
        /// Takes a read-only collection, whereas the matching client-side event hands subscribers
        /// an IReadOnlyList.
        /// </summary>
        public abstract void SendActiveRecords(IReadOnlyCollection<long> activeRecords);
        public abstract void SendAvailableRecordings(IReadOnlyCollection<long> availableRecordings);

        /// <summary>
        /// Clears the retained description of a cleanup process that exited without clearing it.
        /// </summary>
        public abstract int DeleteSlaveInstanceDescription();

        public event EventHandler<CleanupDescEventArgs> ReceivedCleanupDesc;

        /// <summary>
        /// Cleanup internal message event to transport long-named internal message types.
        /// </summary>
        public event EventHandler<CleanupMessageEventArgs> ReceivedCleanupMessage;

        protected void OnReceivedCleanupDesc(object sender, CleanupDescEventArgs args)
        {
            // A null args is replaced by a fresh default instance, so subscribers never receive
            // null.
            ReceivedCleanupDesc?.Invoke(sender, args ?? new CleanupDescEventArgs());
        }

        protected void OnReceivedCleanupMessage(object sender, CleanupMessageEventArgs args)
        {
            // A null args is replaced by a message argument constructed with -1.
            ReceivedCleanupMessage?.Invoke(sender, args ?? new CleanupMessageEventArgs(-1));
        }
    }
}
