/*
 * Defines the receiving side of the cleanup command channel. A derived transport class passes each
 * incoming configure, start, update, stop, delete, acknowledgement and record-list message to the
 * matching protected On... method. That method wraps the values in event arguments and raises the
 * public event for subscribers. In the other direction, the client sends a cleanup description
 * keyed by a cleanup key. Instances come from GetCommunication, not from a public constructor.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.Communication_Base;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using static TwinCAT.Analytics.StorageProvider.Settings.ProviderSetting;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication
{
    public abstract class CleanupComm_Client : InternalCommunication_ClientBase
    {
        /// <summary>
        /// Protected, so only derived transport classes can construct an instance; other callers
        /// obtain one through GetCommunication.
        /// </summary>
        protected CleanupComm_Client() { }

        public abstract int SendCleanupDescription(Guid cleanupKey, TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo internalInfo);

        /// <summary>
        /// Forwards to the base class's generic factory with this abstract type as the type
        /// argument. When no communication type is given, the internal MQTT broker of the same
        /// storage instance is requested.
        /// </summary>
        public static CleanupComm_Client GetCommunication(Guid storageGuid, DebugLogmodes logMode,
            CommunicationType communicationType = CommunicationType.InternalMQTTBroker)
        {
            return GetCommunication<CleanupComm_Client>(storageGuid, logMode, communicationType);
        }

        /// <summary>
        /// Configure, start and update share CleanupCmdEventArgs, which carries the control command
        /// together with its internal extension info.
        /// </summary>
        public event EventHandler<CleanupCmdEventArgs> ConfigureCmdReceived;
        public event EventHandler<CleanupCmdEventArgs> StartCmdReceived;
        public event EventHandler<CleanupCmdEventArgs> UpdateCmdReceived;
        /// <summary>
        /// Stop and delete both use CleanupStopEventArgs, which carries only the cleanup key, so
        /// handlers tell them apart solely by which event fired.
        /// </summary>
        public event EventHandler<CleanupStopEventArgs> StopCmdReceived;
        public event EventHandler<CleanupStopEventArgs> DeleteCmdReceived;

        public event EventHandler<CleanupAckEventArgs> AckReceived;
        public event EventHandler<CleanupActiveRecordsEventArgs> ActiveRecordsCmdReceived;
        public event EventHandler<CleanupAvailableRecordingsEventArgs> AvailableRecordingsCmdReceived;

        protected void OnConfigureCmdReceived(object sender, TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            // With no subscriber, the null-conditional invoke drops the message silently; every
            // raise builds a new argument object.
            ConfigureCmdReceived?.Invoke(sender, new CleanupCmdEventArgs(cmd, internalInfo));
        }

        protected void OnStartCmdReceived(object sender, TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            StartCmdReceived?.Invoke(sender, new CleanupCmdEventArgs(cmd, internalInfo));
        }

        protected void OnUpdateCmdReceived(object sender, TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            UpdateCmdReceived?.Invoke(sender, new CleanupCmdEventArgs(cmd, internalInfo));
        }

        protected void OnStopCmdReceived(object sender, Guid cleanupKey)
        {
            StopCmdReceived?.Invoke(sender, new CleanupStopEventArgs(cleanupKey));
        }

        protected void OnDeleteCmdReceived(object sender, Guid cleanupKey)
        {
            DeleteCmdReceived?.Invoke(sender, new CleanupStopEventArgs(cleanupKey));
        }

        protected void OnAckReceived(object sender, Guid cleanupKey, string resultTopic, bool acknowledged)
        {
            AckReceived?.Invoke(sender, new CleanupAckEventArgs(cleanupKey, resultTopic, acknowledged));
        }

        protected void OnActiveRecordsCmdReceived(object sender, IReadOnlyList<long> activeRecords)
        {
            // No emptiness check is made, so an empty record ID list still raises the event.
            ActiveRecordsCmdReceived?.Invoke(sender, new CleanupActiveRecordsEventArgs(activeRecords));
        }

        protected void OnAvailableRecordingsCmdReceived(object sender, IReadOnlyList<long> availableRecordings)
        {
            AvailableRecordingsCmdReceived?.Invoke(sender, new CleanupAvailableRecordingsEventArgs(availableRecordings));
        }
    }
}
