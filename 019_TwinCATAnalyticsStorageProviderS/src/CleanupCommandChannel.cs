/*
 * Wraps a CleanupComm_Server. Outgoing cleanup commands are forwarded to it, with publish
 * connection settings filled in from the channel's own connection when none are given. Every send
 * is skipped silently when Comm is null. Incoming cleanup descriptions are cached by CleanupKey
 * and re-raised, and messages are re-raised unchanged. The cache is the source for TryGetDesc,
 * Descriptions and Statistics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    public class CleanupCommandChannel : BaseCommandChannel<CleanupComm_Server>
    {
        /// <summary>
        /// Holds the latest description and internal info per CleanupKey. An entry is replaced on
        /// each new description and removed when a notification arrives without one. It is read by
        /// callers while being written from receive handlers.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo info)> _descByKey = new ConcurrentDictionary<Guid, (TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo info)>();

        /// <summary>
        /// The handlers are attached only when a server is present; Dispose detaches them under the
        /// same check.
        /// </summary>
        public CleanupCommandChannel(CleanupComm_Server comm) : base(comm)
        {
            if (Comm != null)
            {
                Comm.ReceivedCleanupDesc += OnReceivedCleanupDesc;
                Comm.ReceivedCleanupMessage += OnReceivedCleanupMessage;
            }
        }

        public void SendConfigureCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            // The resolved value is written back into the caller's internalInfo object before
            // sending. The same applies to start and update.
            internalInfo.ConnSettings = ResolveConnSettings(internalInfo.Publish, internalInfo.ConnSettings);
            Comm?.SendConfigureCleanup(cmd, internalInfo);
        }

        public void SendStartCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            internalInfo.ConnSettings = ResolveConnSettings(internalInfo.Publish, internalInfo.ConnSettings);
            Comm?.SendStartCleanup(cmd, internalInfo);
        }

        public void SendStopCleanup(Guid cleanupKey)
        {
            Comm?.SendStopCleanup(cleanupKey);
        }

        public void SendDeleteCleanup(Guid cleanupKey)
        {
            Comm?.SendDeleteCleanup(cleanupKey);
        }

        public void SendUpdateCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            internalInfo.ConnSettings = ResolveConnSettings(internalInfo.Publish, internalInfo.ConnSettings);
            Comm?.SendUpdateCleanup(cmd, internalInfo);
        }

        public void SendPublishAck(Guid cleanupKey, string resultTopic, bool acknowledged = true)
        {
            Comm?.SendPublishAck(cleanupKey, resultTopic, acknowledged);
        }

        public void SendActiveRecords(IReadOnlyCollection<long> activeRecords)
        {
            Comm?.SendActiveRecords(activeRecords);
        }

        public void SendAvailableRecordings(IReadOnlyCollection<long> availableRecordings)
        {
            Comm?.SendAvailableRecordings(availableRecordings);
        }

        /// <summary>
        /// When publishing is requested but no connection settings were given, falls back to
        /// the communication settings of this channel's own connection.
        /// </summary>
        private string ResolveConnSettings(CleanupPublishMode publish, string connSettings)
        {
            if (publish != CleanupPublishMode.Off && string.IsNullOrEmpty(connSettings))
            {
                return ((InternalCommunication_Base)Comm)?.CommunicationSettings;
            }
            return connSettings;
        }

        /// <summary>
        /// Only the description is handed out; the internal info stays inside this class.
        /// </summary>
        public bool TryGetDesc(Guid cleanupKey, out TcIoTAlySPCleanup_Desc desc)
        {
            if (_descByKey.TryGetValue(cleanupKey, out (TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo info) entry))
            {
                desc = entry.desc;
                return true;
            }
            desc = null;
            return false;
        }

        public IReadOnlyCollection<TcIoTAlySPCleanup_Desc> Descriptions
        {
            get
            {
                // Returns a snapshot list, so later cache updates do not change a list already
                // returned.
                return _descByKey.Values.Select(v => v.desc).ToList();
            }
        }

        public event EventHandler<CleanupDescEventArgs> DescReceived;

        public event EventHandler<CleanupMessageEventArgs> MessageReceived;

        private void OnReceivedCleanupMessage(object sender, CleanupMessageEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Null arguments are dropped without raising DescReceived. The cache is updated before the
        /// event, so handlers that call TryGetDesc see the new state.
        /// </summary>
        private void OnReceivedCleanupDesc(object sender, CleanupDescEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (e.Desc != null)
            {
                _descByKey[e.Desc.CleanupKey] = (e.Desc, e.InternalInfo);
            }
            else
            {
                // Without a description, the key to remove comes from the event arguments
                // themselves.
                _descByKey.TryRemove(e.CleanupKey, out _);
            }

            DescReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Computed afresh on each get. Example: three cached entries, two Running, one of which
        /// has info.Publish not Off, gives ActiveInstanceCount 2 and PublishingInstanceCount 1. An
        /// entry with null info counts as active but never as publishing.
        /// </summary>
        public Info.Statistics.CleanupStatisticInfo Statistics
        {
            get
            {
                return new Info.Statistics.CleanupStatisticInfo
                {
                    ActiveInstanceCount = _descByKey.Values.Count(v => v.desc.Status == Payload.Enum.CleanupInstanceStatus.Running),
                    PublishingInstanceCount = _descByKey.Values.Count(v => v.desc.Status == Payload.Enum.CleanupInstanceStatus.Running && v.info != null && v.info.Publish != CleanupPublishMode.Off),
                };
            }
        }

        public override void Dispose()
        {
            if (Comm != null)
            {
                // The handlers are detached before the base class is disposed.
                Comm.ReceivedCleanupDesc -= OnReceivedCleanupDesc;
                Comm.ReceivedCleanupMessage -= OnReceivedCleanupMessage;
            }
            base.Dispose();
        }
    }
}
