using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    /// <summary>
    /// Controller for the Cleanup slave process. The store GUID is used as the communication identity.
    /// The controller forwards configure/start/update/stop/delete lifecycle commands to the client
    /// (<see cref="CleanupCommandChannel"/>) and provides the per-instance descriptions received via the channel.
    /// </summary>
    public class CleanupSlave_Controller : BaseSlave_Controller<CleanupComm_Server, CleanupCommandChannel>
    {
        private bool _disposed;

        #region Events

        /// <summary>Re-fired cleanup description event of the channel. Payload: <see cref="CleanupDescEventArgs"/>.</summary>
        public event EventHandler<CleanupDescEventArgs> ReceivedCleanupDesc;

        #endregion

        #region Constructor

        /// <summary>
        /// A null internalComm is passed on to the base class as is; the channel is available right
        /// after base construction, since the handler below subscribes to it.
        /// </summary>
        public CleanupSlave_Controller(Guid storageGuid, string exePath, CleanupComm_Server internalComm = null)
            : base(storageGuid, exePath, internalComm, autoRestartOnExit: true, autoReconnectInternalComm: true, restartOnReconnectWithoutProcess: true)
        {
            // The controller is passed as sender, so subscribers see the controller and not the
            // channel.
            Channel.DescReceived += (s, e) => ReceivedCleanupDesc?.Invoke(this, e);
        }

        protected override CleanupCommandChannel CreateChannel(CleanupComm_Server comm) => new CleanupCommandChannel(comm);

        #endregion

        #region Public API - forwarded channel operations

        public void SendConfigureCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo) => Channel.SendConfigureCleanup(cmd, internalInfo);
        public void SendStartCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo) => Channel.SendStartCleanup(cmd, internalInfo);
        public void SendStopCleanup(Guid cleanupKey) => Channel.SendStopCleanup(cleanupKey);
        public void SendDeleteCleanup(Guid cleanupKey) => Channel.SendDeleteCleanup(cleanupKey);
        public void SendUpdateCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo) => Channel.SendUpdateCleanup(cmd, internalInfo);

        /// <summary>
        /// Tells the slave process that the results of a cleanup's last batch were successfully
        /// received by the calling client/application (<paramref name="acknowledged"/>=true, default).
        /// </summary>
        public void SendPublishAck(Guid cleanupKey, string resultTopic, bool acknowledged = true) => Channel.SendPublishAck(cleanupKey, resultTopic, acknowledged);

        /// <summary>
        /// Tells the cleanup process which records are currently held open by the application.
        /// </summary>
        public void SendActiveRecords(IReadOnlyCollection<long> activeRecords) => Channel.SendActiveRecords(activeRecords);

        /// <summary>
        /// Tells the cleanup process which recordings are currently available.
        /// </summary>
        public void SendAvailableRecordings(IReadOnlyCollection<long> availableRecordings) => Channel.SendAvailableRecordings(availableRecordings);

        public bool TryGetDesc(Guid cleanupKey, out TcIoTAlySPCleanup_Desc desc) => Channel.TryGetDesc(cleanupKey, out desc);

        public IReadOnlyCollection<TcIoTAlySPCleanup_Desc> Descriptions => Channel.Descriptions;

        #endregion

        #region Public API - statistics

        /// <summary>
        /// Current process statistic info (OS view on the cleanup process: private memory, thread count).
        /// </summary>
        public ProcessStatisticInfo ProcessInfo
        {
            get
            {
                // The false argument stands for the default state returned whenever no live
                // process can be read.
                var info = new ProcessStatisticInfo(false);
                var process = CurrentProcess;
                if (process == null) return info;
                try
                {
                    process.Refresh();
                    // Refresh is needed because Process caches its values; without it, memory and
                    // thread count would stay at their first reading.
                    if (process.Id > 0 && !process.HasExited)
                    {
                        // Bytes to MiB, rounded to 3 decimals: 52,428,800 bytes gives 50.0.
                        info.Memory_MB = Math.Round(process.PrivateMemorySize64 / 1_048_576.0, 3);
                        info.Threads = process.Threads.Count;
                    }
                }
                catch { /* process gone or access denied meanwhile - keep default values */ }
                return info;
            }
        }

        /// <summary>
        /// Cleanup statistics: the counters of the channel
        /// (<see cref="CleanupCommandChannel.Statistics"/>) plus the controller's own process info.
        /// </summary>
        public CleanupStatisticInfo Statistics
        {
            get
            {
                var stats = Channel.Statistics;
                // Sets ProcessInfo on the object returned by the channel. If that object is
                // shared, the channel's copy is changed too.
                stats.ProcessInfo = ProcessInfo;
                return stats;
            }
        }

        #endregion

        #region Base overrides

        public override string SlaveType => "Cleanup";
        protected override string SlaveExeName => CleanupExe_name;

        protected override AlySPSlave_DescBase BuildSlaveDesc() => new TcIoTAlySPCleanupSlave_Desc(
            DateTime.Now,
            Online,
            SlaveType,
            new CleanupSlaveInfo(IdentificatorGuid.ToString(), SlaveState, StatusMessage),
            AdditionalInformation);

        protected override void OnProcessStarted()
        {
        }

        /// <summary>
        /// A process that exited while active (e.g. killed) left its last retained description
        /// ("online") behind; it is cleared as the process clears it on a graceful stop, so the
        /// service describes the cleanup as offline. The controller's own channel gets the empty
        /// description while the exit handling still holds the lifecycle lock, so it is dropped
        /// there and does not stop the restarted process.
        /// </summary>
        protected override void OnStopCleanup()
        {
            if (SlaveState == ASP_Enum.SlaveStatus.error && InternalComm?.DeleteSlaveInstanceDescription() == 0)
                System.Threading.SpinWait.SpinUntil(() => Channel.LastSlaveDesc?.IsEmpty == true, 2000);
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            // A repeated Dispose still calls the base class, so any base-side handling runs on
            // every call while the communication is disposed only once.
            if (_disposed)
            {
                base.Dispose(disposing);
                return;
            }
            if (disposing)
            {
                InternalComm?.Dispose();
            }
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion

        #region static members of the process
        /// <summary>
        /// A mutable public static field, used as the slave's executable name.
        /// </summary>
        public static string CleanupExe_name = "TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup.Service";
        #endregion
    }
}
