using System;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler
{
    /// <summary>
    /// The service's controller of one storage: starts the storage slave program (044) for the
    /// storage Guid and talks to it through the StorageCommandChannel (022) on its own
    /// SlaveComm_Server. The slave starts its cleanup process itself.
    /// </summary>
    public class StorageSlave_Controller : BaseSlave_Controller<SlaveComm_Server, StorageCommandChannel>
    {
        public StorageSlave_Controller(SlaveSettings_WithType settings, string exePath, SlaveComm_Server internalComm)
            : base(settings.StorageInfos.StorageGUID, exePath, internalComm)
        {
            Settings = settings;
        }

        public SlaveSettings_WithType Settings { get; }

        /// <summary>The channel to the slave: commands out, descriptions and lists in.</summary>
        public StorageCommandChannel Commands => Channel;

        public override string SlaveType => "Storage";

        protected override string SlaveExeName => StorageSlaveExe_name;

        protected override StorageCommandChannel CreateChannel(SlaveComm_Server comm) => new StorageCommandChannel(comm);

        protected override AlySPSlave_DescBase BuildSlaveDesc() => Desc;

        /// <summary>The channel to the storage's cleanup process; the last description it sent is the cleanup state.</summary>
        public CleanupCommandChannel Cleanup { get; set; }

        /// <summary>The storage description the service publishes for this storage.</summary>
        public AlySPStorageSlave_Desc Desc => new AlySPStorageSlave_Desc(DateTime.Now, Online, Settings.StorageInfos.StorageName,
            new StorageSlaveInfo(Settings.StorageInfos, Settings.IdentificationString, SlaveState, StatusMessage)
            {
                Cleanup = Cleanup?.LastSlaveDesc is { IsEmpty: false } cleanup ? new CleanupSlaveInfo(IdentificatorGuid.ToString(), cleanup.Status, cleanup.StatusMessage) : new CleanupSlaveInfo()
            }, AdditionalInformation);

        /// <summary>The slave's statistics with the process figures of its program.</summary>
        public AlySPStorageSlaveStatisticInfo Statistics
        {
            get
            {
                var info = new AlySPStorageSlaveStatisticInfo(Channel.SlvStatisticInfo) { GUID = IdentificatorGuid, Status = SlaveState.ToString() };
                info.ProcessInfos = new ProcessStatisticInfo(false);
                try
                {
                    var process = CurrentProcess;
                    if (process != null && !process.HasExited)
                    {
                        process.Refresh();
                        info.ProcessInfos.Memory_MB = Math.Round(process.PrivateMemorySize64 / 1_048_576.0, 3);
                        info.ProcessInfos.Threads = process.Threads.Count;
                    }
                }
                catch { /* process gone meanwhile */ }
                return info;
            }
        }

        /// <summary>Reconnects the internal communication to this storage slave.</summary>
        public System.Threading.Tasks.Task<bool> ReconnectInternalComm(System.Threading.CancellationToken ct) => InternalComm.Reconnect(ct);

        protected override void LogStartupParameters()
        {
            ASP_Logging.LogStorageSpecificInfo($"Starting storage slave: {Settings.GetStartupParameterSummary()}", IdentificatorGuid, Settings.StorageInfos.StorageName);
        }

        protected override void OnStopCleanup()
        {
            // What the slave reported is gone with it.
            Channel.ClearRecordings();
            Channel.ClearActiveHistoricalStreams();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                InternalComm?.Dispose();
        }

        /// <summary>
        /// The storage slave program's assembly name (044), started from the Service folder.
        /// </summary>
        public static string StorageSlaveExe_name = "TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Service";
    }
}
