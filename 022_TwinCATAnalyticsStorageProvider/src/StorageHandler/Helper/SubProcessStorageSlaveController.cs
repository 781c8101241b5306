/*
 * Runs a storage slave as a separate operating-system process and talks to it through an internal
 * communication channel. Start subscribes handlers to the channel's events, brings the channel up
 * and then launches the child with the storage GUID and the channel settings as arguments. The
 * slave reports its state, recordings, historical stream descriptions, messages and statistics
 * back over the channel; the handlers cache what they need in lists guarded by reader-writer locks
 * and pass it on through the base class events. Commands from the master are forwarded to the
 * channel unchanged. When the child exits, subscriptions are removed, the caches are emptied, and
 * an exit in the Error state restarts the storage up to five times.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.Container;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlv;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    /// <summary>
    /// Controller whose slave lives in a child process, so "online" needs both a live process and a
    /// slave-reported connected state.
    /// </summary>
    public class SubProcessStorageSlaveController : StorageSlaveController
    {
        /// <summary>
        /// Recordings as last reported by the slave, plus local entries added by StartRecordData
        /// before the slave confirms them; the reference is swapped wholesale on updates and
        /// guarded by rwLock_Recordings.
        /// </summary>
        private List<TcIoTAlySPRecordData_Desc.Record> CurrentRecordings;
        /// <summary>
        /// Active historical streams as last reported by the slave; replaced, not edited, under
        /// rwLock_ActiveStreams.
        /// </summary>
        private List<HistoricalStream> CurrentActiveHistStreams;
        /// <summary>
        /// Historical stream descriptions keyed by the stream ID from the channel; each wrapper is
        /// disposed when it is replaced or removed, and it carries the ToBeDeleted mark set by
        /// DeleteHistoricalStream.
        /// </summary>
        private ConcurrentDictionary<long, HistStreamTemp> _histStreamDescs;

        private ReaderWriterLockSlim rwLock_Recordings = new ReaderWriterLockSlim();
        private ReaderWriterLockSlim rwLock_ActiveStreams = new ReaderWriterLockSlim();
        private ReaderWriterLockSlim rwLock_HistStreamDesc = new ReaderWriterLockSlim();

        /// <summary>
        /// Numbers the next automatic restart after an exit in the Error state; it runs 1 to 5 and
        /// is reset to 1 whenever the slave reports Connected, so five failed restarts in a row
        /// stop the retries.
        /// </summary>
        private int restartOnError_Cnt = 1;

        public SubProcessStorageSlaveController() : base()
        {
            CurrentRecordings = new List<TcIoTAlySPRecordData_Desc.Record>();
            CurrentActiveHistStreams = new List<HistoricalStream>();
            _histStreamDescs = new ConcurrentDictionary<long, HistStreamTemp>();

            // Carries only the "ProcessID" entry, which holds the child's process ID as text, or
            // an empty string while no live process is known; ProcessIDChanged keeps it current.
            _additionalInformation = new Dictionary<string, string>();
            _additionalInformation.Add("ProcessID", "");

        }

        /// <summary>
        /// slaveExePath is the directory that holds the slave binaries; StartProcess combines it
        /// with a fixed file name.
        /// </summary>
        public SubProcessStorageSlaveController(StorageSlaveCommunication_Master_Specified internalComm, SlaveSettings_WithType slaveSettings, string slaveExePath) :
            base(internalComm, slaveSettings)
        {
            CurrentRecordings = new List<TcIoTAlySPRecordData_Desc.Record>();
            CurrentActiveHistStreams = new List<HistoricalStream>();
            _histStreamDescs = new ConcurrentDictionary<long, HistStreamTemp>();

            SlaveExePath = slaveExePath;

            _additionalInformation = new Dictionary<string, string>();
            _additionalInformation.Add("ProcessID", "");
        }

        protected string SlaveExePath { get; }

        /// <summary>
        /// True only when the child process is alive and the slave's last reported state is one of
        /// the four connected-type states; a live process still in Initialized counts as offline.
        /// </summary>
        public override bool Online
        {
            get
            {
                return ProcessActive && (SlaveState == SlaveStatus.Connected ||
                    SlaveState == SlaveStatus.Disconnecting ||
                    SlaveState == SlaveStatus.Recording ||
                    SlaveState == SlaveStatus.HistSending);
            }
        }

        private Process SlaveProcess;

        /// <summary>
        /// Any exception while querying the process, such as one raised when no process is
        /// associated with the object anymore, is treated as "not running".
        /// </summary>
        private bool ProcessActive
        {
            get
            {
                try
                {
                    if (SlaveProcess != null && SlaveProcess.Id > 0)
                        return !SlaveProcess.HasExited;
                    else
                        return false;
                }catch(Exception) 
                {
                    return false;
                }
            }
        }

        public override string StorageSlaveType
        {
            get
            {
                return "SubProcess - StorageSlave";
            }
        }

        /// <summary>
        /// Syncs the "ProcessID" entry with the current process and raises change events only when
        /// the stored text actually changes. When the process is gone and an ID was stored, the
        /// entry is cleared, and in Connected or Disconnecting an online change is raised as well.
        /// Otherwise a live process whose ID differs from the stored text replaces it; for example,
        /// a child started with ID 4711 stores "4711".
        /// </summary>
        private void ProcessIDChanged()
        {
            if (SlaveProcess == null || SlaveProcess.Id < 1 || SlaveProcess.HasExited)
            {
                if ("" != _additionalInformation["ProcessID"])
                {
                    _additionalInformation["ProcessID"] = "";
                    if (SlaveState == SlaveStatus.Connected || SlaveState == SlaveStatus.Disconnecting)
                    {
                        OnAdditionalInformationChanged(false);
                        OnOnlineChanged(true);
                    }
                    else
                    {
                        OnAdditionalInformationChanged(true);
                    }
                    return;
                }
            }

            if (SlaveProcess != null)
            {
                if ($"{SlaveProcess.Id}" != _additionalInformation["ProcessID"])
                {
                    _additionalInformation["ProcessID"] = $"{SlaveProcess.Id}";
                    OnAdditionalInformationChanged(true);
                }
            }
        }

        private Dictionary<string, string> _additionalInformation;

        public override Dictionary<string, string> AdditionalInformation
        {
            get
            {
                return _additionalInformation;
            }
        }

        public override AlySPStorageSlaveStatisticInfo StrgSlvStatisticInfo
        {
            get
            {
                // Starts from a copy of the base statistics and adds the process figures; they
                // keep their defaults when there is no process or when reading it fails.
                var strgStat = new AlySPStorageSlaveStatisticInfo(SlvStatisticInfo);

                strgStat.ProcessInfos = new AlySPStorageSlaveStatisticInfo.SlaveProcessInfos();

                if (SlaveProcess != null)
                {

                    // Refresh drops the values cached in the Process object, so memory and thread
                    // counts below are read fresh.
                    SlaveProcess.Refresh();

                    if(SlaveProcess != null)
                    {
                        try
                        {
                            if (SlaveProcess?.Id > 0)
                            {
                                if (!(SlaveProcess?.HasExited ?? false))
                                {
                                    // PrivateMemorySize64 is a byte count; it is converted to
                                    // megabytes and rounded to three decimals. Stays 0 when the
                                    // process has exited or cannot be read.
                                    strgStat.ProcessInfos.Memory_MB = Math.Round((((double?)SlaveProcess?.PrivateMemorySize64) ?? 0) / (1024.0 * 1024.0), 3);
                                    // Counts the child's operating-system threads, not threads of
                                    // this controller.
                                    strgStat.ProcessInfos.Threads = (SlaveProcess?.Threads?.Count) ?? 0;
                                }
                            }
                        }
                        catch { }
                    }
                }

                return strgStat;
            }
        }

        /// <summary>
        /// Recording and stream statistics come from the base statistics object, not from the
        /// cached lists in this class.
        /// </summary>
        private List<RecordingStatisticInfo> RecordingStatInfo
        {
            get
            {
                return SlvStatisticInfo.Recordings;
            }
        }

        private List<HistoricalStreamStatisticInfo> HistStreamStatInfo
        {
            get
            {
                return SlvStatisticInfo.HistoricalStreams;
            }
        }

        /// <summary>
        /// Builds a new dictionary on each call, keyed by each description's Storage_HistStreamID
        /// rather than by the key used in _histStreamDescs; two entries with the same
        /// Storage_HistStreamID would make ToDictionary throw.
        /// </summary>
        public override Dictionary<long, TcIoTAlySPHistoricalStream_Desc> HistStreamDescs
        {
            get
            {
                rwLock_HistStreamDesc.EnterReadLock();
                try
                {
                    return _histStreamDescs.Select(s => s.Value.Description)
                        .ToDictionary(s => s.Storage_HistStreamID);
                }
                finally
                {
                    rwLock_HistStreamDesc.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Launches the child only when the slave is not already in a working state and no process
        /// object is held. Start has already set Initialized, so the preceding Stop runs only when
        /// this is reached in another state. Exceptions go to the caller, and Start logs them and
        /// switches to Error.
        /// </summary>
        private void StartProcess()
        {
            try
            {
                if (SlaveState != SlaveStatus.Connected &&
                        SlaveState != SlaveStatus.Recording &&
                        SlaveState != SlaveStatus.HistSending)
                {
                    if(SlaveState != SlaveStatus.Initialized)
                        Stop();

                    if (SlaveProcess == null)
                    {
                        // A process is launched only when a storage GUID and an executable
                        // directory are configured; otherwise nothing happens and the state stays
                        // as it is.
                        if (SlvSettings?.StorageInfos.StorageGUID != Guid.Empty && SlaveExePath != string.Empty)
                        {
                            Logger.ASP_Logging.LogStorageInfo("Starting StorageSlave: " + StorageGuid.ToString());

                            // On FreeBSD the slave's managed dll is run through the dotnet host at
                            // a fixed path; elsewhere the executable in SlaveExePath is started
                            // directly. Both pass the same three arguments in the same order.
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
                            {
                                var startInfo = new ProcessStartInfo();
                                startInfo.FileName = "/usr/local/bin/dotnet";
                                startInfo.ArgumentList.Add(Path.Combine(SlaveExePath, "TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Service.dll"));
                                startInfo.ArgumentList.Add(SlvSettings?.StorageInfos.StorageGUID.ToString());
                                startInfo.ArgumentList.Add(InternalComm.CommunicationType);
                                startInfo.ArgumentList.Add(InternalComm.CommunicationSettings);
                                // Output and error streams are redirected so that the handlers
                                // below can write each line to the log; asynchronous line reading
                                // requires UseShellExecute to be false.
                                startInfo.UseShellExecute = false;
                                startInfo.RedirectStandardOutput = true;
                                startInfo.RedirectStandardError = true;
                                SlaveProcess = Process.Start(startInfo);
                            }
                            else
                            {
                                var startInfo = new ProcessStartInfo(Path.Combine(SlaveExePath, "TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Service"));
                                startInfo.ArgumentList.Add(SlvSettings?.StorageInfos.StorageGUID.ToString());
                                startInfo.ArgumentList.Add(InternalComm.CommunicationType);
                                startInfo.ArgumentList.Add(InternalComm.CommunicationSettings);
                                startInfo.UseShellExecute = false;
                                startInfo.RedirectStandardOutput = true;
                                startInfo.RedirectStandardError = true;
                                SlaveProcess = Process.Start(startInfo);
                            }
                            // Handlers are attached after the start, and EnableRaisingEvents is
                            // needed for Exited to fire at all. Reading begins only once the
                            // handlers are in place, and the process ID is then published.
                            SlaveProcess.Disposed += ProcessDisposed;
                            SlaveProcess.ErrorDataReceived += ProcessErrorDataReceived;
                            SlaveProcess.Exited += ProcessExited;
                            SlaveProcess.OutputDataReceived += ProcessOutputDataReceived;
                            SlaveProcess.EnableRaisingEvents = true;
                            SlaveProcess.BeginOutputReadLine();
                            SlaveProcess.BeginErrorReadLine();
                            ProcessIDChanged();
                        }
                    }
                }
            }
            catch{
                throw;
            }
        }

        /// <summary>
        /// Waits up to one minute for the child to end by itself, then kills it if it is still
        /// running. A process that has already exited is disposed instead, and the Disposed handler
        /// clears SlaveProcess, so the field is checked for null again after each step. Returns
        /// true when a process reference remains, for example after Kill when the process has not
        /// yet been seen as exited.
        /// </summary>
        private bool StopProcess()
        {
            try
            {
                if (SlaveProcess != null)
                {
                    SlaveProcess.WaitForExitAsync()
                        .Wait(TimeSpan.FromMinutes(1));

                    if (SlaveProcess != null)
                    {
                        if (SlaveProcess.Id > 0 && !SlaveProcess.HasExited)
                        {
                            // Asynchronous reads are cancelled before Kill so that the output
                            // handlers stop receiving lines from the dying process.
                            SlaveProcess.CancelOutputRead();
                            SlaveProcess.CancelErrorRead();
                            SlaveProcess.Kill();
                        }
                        else
                        {
                            SlaveProcess.Dispose();
                        }

                        if (SlaveProcess != null && SlaveProcess.HasExited)
                            SlaveProcess = null;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                if (SlaveProcess != null)
                {
                    SlaveProcess.Dispose();
                    SlaveProcess = null;
                }
            }
            return SlaveProcess != null;
        }

        /// <summary>
        /// Raised by Process.Dispose, including the Dispose calls in StopProcess; it clears the
        /// field so that later checks see no process.
        /// </summary>
        private void ProcessDisposed(object sender, EventArgs e)
        {
            if (SlaveProcess != null)
                SlaveProcess = null;

            Logger.ASP_Logging.LogStorageInfo("Process disposed");
        }

        private void ProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                Logger.ASP_Logging.LogStorageInfo("Process ErrorDataReceived: " + e.Data);
        }

        /// <summary>
        /// Runs when the child ends. An exit during Initialized or Connected means no shutdown came
        /// from the slave, so the state becomes Error; other states are left unchanged. The handler
        /// then finishes the process object, removes the channel subscriptions along with their
        /// topics, empties the caches and clears the process ID. It either restarts or settles in
        /// Stopped or Error.
        /// </summary>
        private void ProcessExited(object sender, EventArgs e)
        {
            try
            {
                // Uses -1 when SlaveProcess has already been cleared, for example by
                // ProcessDisposed; a zero exit code is not printed in the log line.
                int exitCode = SlaveProcess != null ? SlaveProcess.ExitCode : -1;
                Logger.ASP_Logging.LogStorageInfo("Process: " + StorageGuid.ToString() + " Exited."
                    + (exitCode != 0 ? $" Exit Code: {exitCode}" : ""));

                switch (SlaveState)
                {
                    case SlaveStatus.Initialized:
                    case SlaveStatus.Connected:
                        SetSlaveState(SlaveStatus.Error, "Process exited, while in Online-State. No Shutdown received.");
                        break;
                }

                if (SlaveProcess != null)
                    StopProcess();

                unsubscribeInternalTopics(true);
                discardLists();
                ProcessIDChanged();
                if (SlaveState == SlaveStatus.Error)
                {
                    // Start accepts the Error state, so the restart goes through the full Start
                    // path again. Example: the first error exit logs attempt 1/5 and raises the
                    // counter to 2; a sixth error exit in a row goes to the else branch.
                    if (restartOnError_Cnt <= 5)
                    {
                        Logger.ASP_Logging.LogStorageSpecificWarning($"Process exited with error, restarting Storage attempt {restartOnError_Cnt}/5",
                            StorageGuid, StorageName);
                        restartOnError_Cnt++;
                        Start();
                    }
                    else
                    {
                        Logger.ASP_Logging.LogStorageSpecificError("Process Exited with error. Not trying to restart storage, restart manually.",
                            StorageGuid, StorageName);

                        // The state is already Error here; setting it again only replaces the
                        // status message.
                        SetSlaveState(SlaveStatus.Error, "SlaveProcess Exited, all Recordings and Historical Streams unsubscribed and InternalComm disconnected.");
                    }

                }
                else
                {
                    SetSlaveState(SlaveStatus.Stopped, "SlaveProcess Exited, all Recordings and Historical Streams unsubscribed and InternalComm disconnected.");
                }
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogStorageSpecificError("Error while disconnecting Storage Controller on Process exited: " + ex.Message,
                    StorageGuid, StorageName);
                SetSlaveState(SlaveStatus.Stopped, "SlaveProcess Exited. Error while disconnecting Storage Controller");
            }
        }

        /// <summary>
        /// Empties all three caches and announces the emptying. Lists are replaced by new
        /// instances, not cleared, so a list handed out earlier keeps its contents. Recordings are
        /// announced only if there were any, with update type Undefined. Each stored historical
        /// description is removed through deleteHistoricalStreamDesc, so one delete event is raised
        /// per entry.
        /// </summary>
        private void discardLists()
        {
            if (CurrentRecordings.Count > 0)
            {
                rwLock_Recordings.EnterWriteLock();
                try
                {
                    CurrentRecordings = new List<TcIoTAlySPRecordData_Desc.Record>();
                }
                finally
                {
                    rwLock_Recordings.ExitWriteLock();
                }
                OnNewRecordDataReceived(this, CurrentRecordings, RecordDataUpdateType.Undefined);
            }

            rwLock_ActiveStreams.EnterWriteLock();
            try
            {
                if (CurrentActiveHistStreams.Count > 0)
                {
                    CurrentActiveHistStreams = new List<HistoricalStream>();
                    // This event is raised while the write lock is still held, unlike the
                    // recordings event above, which is raised after the lock is released.
                    OnNewActiveHistoricalStreamReceived(this, CurrentActiveHistStreams);
                }
            }
            finally
            {
                rwLock_ActiveStreams.ExitWriteLock();
            }

            // Enumerating a ConcurrentDictionary while its entries are removed does not throw, so
            // deleting inside this loop is allowed.
            foreach(var histStream in _histStreamDescs)
            {
                deleteHistoricalStreamDesc(histStream.Key);
            }
        }

        private void ProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                Logger.ASP_Logging.LogStorageInfo("Process OutputDataReceived: " + e.Data);
        }

        /// <summary>
        /// Does something only from Stopped or Error; other states return without any action.
        /// Handlers are removed and then added again, so repeated starts leave exactly one
        /// subscription each. The channel is initialized if needed and checked after a fixed 300 ms
        /// wait; only a connected channel leads to launching the process, and any failure ends in
        /// Error.
        /// </summary>
        public override void Start()
        {
            try
            {
                if (SlaveState == SlaveStatus.Stopped || SlaveState == SlaveStatus.Error)
                {
                    SetSlaveState(SlaveStatus.Initialized, "Master Starts Process");

                    if (InternalComm != null)
                    {
                        InternalComm.ReceivedStorageDesc -= SlaveDescReceived;
                        InternalComm.ReceivedStorageDesc += SlaveDescReceived;
                        InternalComm.ReceivedHistStreamDesc -= HistoricalStreamDescReceived;
                        InternalComm.ReceivedHistStreamDesc += HistoricalStreamDescReceived;
                        InternalComm.ReceivedStreamDesc -= StreamDescriptionReceived;
                        InternalComm.ReceivedStreamDesc += StreamDescriptionReceived;
                        InternalComm.ReceivedStreamSymbolInfo -= StreamSymbolInfoReceived;
                        InternalComm.ReceivedStreamSymbolInfo += StreamSymbolInfoReceived;
                        InternalComm.ReceivedactiveRecordings -= ActiveRecordingsReceived;
                        InternalComm.ReceivedactiveRecordings += ActiveRecordingsReceived;
                        InternalComm.ReceivedStorageStatistics -= SlaveStatsReceived;
                        InternalComm.ReceivedStorageStatistics += SlaveStatsReceived;
                        InternalComm.ReceivedStorageMessage -= StorageMsgReceived;
                        InternalComm.ReceivedStorageMessage += StorageMsgReceived;
                        InternalComm.ReceivedActiveHistoricalStream -= ActiveHistoricalStreamReceived;
                        InternalComm.ReceivedActiveHistoricalStream += ActiveHistoricalStreamReceived;

                        if (!InternalComm.Connected)
                            InternalComm.Initialize();

                        // Blocks the calling thread. If the channel connects later than this, the
                        // start is reported as failed.
                        Task.Delay(300).Wait();

                        if (InternalComm.Connected)
                        {
                            StartProcess();
                        }
                        else
                        {
                            Logger.ASP_Logging.LogStorageSpecificError("Could not start Storage, because Internal Communication could not be established",
                                this.StorageGuid, this.StorageName);
                            SetSlaveState(SlaveStatus.Error, "Error connecting to internal Communication");
                        }
                    }
                    else
                    {
                        Logger.ASP_Logging.LogStorageSpecificError("Could not start Storage, because Internal Communication is not defined",
                                this.StorageGuid, this.StorageName);
                        SetSlaveState(SlaveStatus.Error, "Error connecting to internal Communication");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogStorageError("Cannot start Storage, because: " + ex.Message, ex.StackTrace);
                SetSlaveState(SlaveStatus.Error, "Error starting StorageSlaveController");
            }
        }

        /// <summary>
        /// From a working state, only a stop ping is sent and the state is set to Disconnecting;
        /// the process is neither awaited nor killed here, and the final cleanup comes from
        /// ProcessExited when the child ends. From Initialized, Error or Disconnecting, a missing
        /// process is cleaned up locally to Stopped, while a live one goes through StopProcess. In
        /// Stopped nothing happens.
        /// </summary>
        public override void Stop()
        {
            switch (SlaveState)
            {
                case SlaveStatus.Recording:
                case SlaveStatus.HistSending:
                case SlaveStatus.Connected:
                    SetSlaveState(SlaveStatus.Disconnecting, "Master sends Stop to slave");
                    InternalComm.SendPing(false);
                    break;
                case SlaveStatus.Initialized:
                case SlaveStatus.Error:
                case SlaveStatus.Disconnecting:
                    if (!ProcessActive)
                    {
                        discardLists();
                        unsubscribeInternalTopics(true);
                        SetSlaveState(SlaveStatus.Stopped, "no Process was available to stop. Storage cleared.");
                    }
                    else
                    {
                        StopProcess();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Drops the event subscriptions but keeps the channel's topics, unlike the cleanup on
        /// process exit, which also deletes them.
        /// </summary>
        protected override void Disconnect()
        {
            unsubscribeInternalTopics(false);
        }

        /// <summary>
        /// With deleteTopics true, the channel is also asked to clean its communication; the debug
        /// log line is written in both cases.
        /// </summary>
        private void unsubscribeInternalTopics(bool deleteTopics)
        {
            if (InternalComm != null)
            {
                InternalComm.ReceivedStorageDesc -= SlaveDescReceived;
                InternalComm.ReceivedHistStreamDesc -= HistoricalStreamDescReceived;
                InternalComm.ReceivedStreamDesc -= StreamDescriptionReceived;
                InternalComm.ReceivedStreamSymbolInfo -= StreamSymbolInfoReceived;
                InternalComm.ReceivedactiveRecordings -= ActiveRecordingsReceived;
                InternalComm.ReceivedStorageStatistics -= SlaveStatsReceived;
                InternalComm.ReceivedStorageMessage -= StorageMsgReceived;
                InternalComm.ReceivedActiveHistoricalStream -= ActiveHistoricalStreamReceived;

                if (deleteTopics)
                    InternalComm.CleanCommunication();

                Logger.ASP_Logging.LogStorageSpecificDebug("Internal Comm Disposed", StorageGuid, StorageName);
            }
        }

        /// <summary>
        /// A missing or null description from the slave is taken as a signal to end the process.
        /// Otherwise the reported state is adopted, and an online change is raised when leaving
        /// Connected for another state or when entering Connected from any state except
        /// HistSending. Example: Initialized to Connected raises it, HistSending to Connected does
        /// not, and Connected to Recording does.
        /// </summary>
        private void SlaveDescReceived(object sender, InternalCommunication.EvtArgs.StorageDescEventArgs data)
        {
            if (data != null)
            {
                if (data.IsNull)
                {
                    StopProcess();
                }
                else
                {
                    if (data.Status == SlaveStatus.Connected)
                        restartOnError_Cnt = 1;

                    var oldStatus = SlaveState;
                    SetSlaveState(data.Status, data.StatusMessage);

                    switch(oldStatus)
                    {
                        case SlaveStatus.Connected:
                            {
                                if(data.Status != SlaveStatus.Connected)
                                    OnOnlineChanged(false);

                                break;
                            }
                        case SlaveStatus.HistSending:
                            {
                                break;
                            }
                        default:
                            {
                                if (data.Status == SlaveStatus.Connected)
                                    OnOnlineChanged(false);

                                break;
                            }
                    }

                }
            }
            else
            {
                StopProcess();
            }
        }

        /// <summary>
        /// A null device description marks the stream's description as deleted.
        /// </summary>
        private void StreamDescriptionReceived(object sender, InternalCommunication.EvtArgs.StreamDescEventArgs e)
        {
            if (e.DeviceDesc != null)
            {
                OnNewStreamDescriptionReceived(sender, e.StreamID, e.DeviceDesc);
            }
            else
            {
                OnDeletedStreamDescriptionReceived(sender, e.StreamID);
            }
        }

        /// <summary>
        /// A null symbol info is forwarded as a deletion for that stream.
        /// </summary>
        private void StreamSymbolInfoReceived(object sender, InternalCommunication.EvtArgs.StreamSymbolInfoEventArgs e)
        {
            if (e.SymbolInfo != null)
            {
                OnNewStreamSymbolInfoReceived(sender, e.StreamID, e.SymbolInfo);
            }
            else
            {
                OnDeletedSymbolInfoReceived(sender, e.StreamID);
            }
        }

        /// <summary>
        /// A null description means the slave removed that stream. Otherwise a new wrapper is
        /// stored under the channel's stream ID and any replaced wrapper is disposed. The event
        /// that follows uses the description's own HistStreamID, not that key. Errors are only
        /// logged as a warning.
        /// </summary>
        private void HistoricalStreamDescReceived(object sender, InternalCommunication.EvtArgs.HistoricalStreamDescEventArgs e)
        {
            try
            {
                if (e.HistStreamDesc == null)
                {
                    deleteHistoricalStreamDesc(e.StreamID);
                }
                else
                {
                    rwLock_HistStreamDesc.EnterWriteLock();
                    try
                    {
                        // The write lock serializes this update with deletions and with the
                        // snapshot in HistStreamDescs.
                        _histStreamDescs.AddOrUpdate(e.StreamID, new HistStreamTemp(e.HistStreamDesc), (key, oldVal) =>
                        {
                            oldVal.Dispose();
                            return new HistStreamTemp(e.HistStreamDesc);
                        });
                    }
                    finally
                    {
                        rwLock_HistStreamDesc.ExitWriteLock();
                    }
                    OnNewHistStreamDesc(sender, e.HistStreamDesc, e.HistStreamDesc.HistStreamID);
                }
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogStorageSpecificWarning("Error while receiving HisotircalStreamDesc from Slave: " + ex.Message, StorageGuid, StorageName);
            }
        }

        /// <summary>
        /// Adopts the slave's list reference as the new cache. The event is raised in finally after
        /// the lock is released, so it fires even if the assignment fails and carries the update
        /// type the slave sent.
        /// </summary>
        private void ActiveRecordingsReceived(object sender, InternalCommunication.EvtArgs.ActiveRecordingsEventArgs e)
        {
            rwLock_Recordings.EnterWriteLock();

            try
            {
                CurrentRecordings = e.RecordList;
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogStorageSpecificWarning("Error Parsing active Recordings: " + ex.Message, StorageGuid, StorageName);
            }
            finally
            {
                rwLock_Recordings.ExitWriteLock();
                OnNewRecordDataReceived(sender, CurrentRecordings, e.UpdateType);
            }
        }

        private void SlaveStatsReceived(object sender, InternalCommunication.EvtArgs.StorageStatisticsEventArgs e)
        {
            OnNewSlaveStatisticDescReceived(this, e.SlaveStat);
        }

        /// <summary>
        /// A null message is forwarded as a deletion of the message with that ID.
        /// </summary>
        private void StorageMsgReceived(object sender, InternalCommunication.EvtArgs.StorageMessageEventArgs e)
        {
            if (e.Message != null)
            {
                OnNewSlaveMessageReceived(sender, e.Severity, e.Message, e.MsgID);
            }
            else
            {
                OnDeleteSlaveMessageReceived(sender, e.MsgID);
            }
        }

        /// <summary>
        /// Replaces the active stream cache with the slave's list; as with recordings, the event is
        /// raised after the lock is released, even on failure.
        /// </summary>
        private void ActiveHistoricalStreamReceived(object sender, InternalCommunication.EvtArgs.ActivehistoricalStreamEventArgs e)
        {
            rwLock_ActiveStreams.EnterWriteLock();

            try
            {
                CurrentActiveHistStreams = e.ActivehistStreamsList;
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogStorageSpecificWarning("Client Error Parsing active HistStreams: " + ex.Message,
                    StorageGuid, StorageName);
            }
            finally
            {
                rwLock_ActiveStreams.ExitWriteLock();
                OnNewActiveHistoricalStreamReceived(sender, CurrentActiveHistStreams);
            }
        }

        /// <summary>
        /// Reads the ToBeDeleted mark before disposing the wrapper, so the delete event can tell
        /// whether the master asked for this deletion. The event is raised even for an unknown ID,
        /// then with false, and it is raised while the write lock is held.
        /// </summary>
        private void deleteHistoricalStreamDesc(long streamID)
        {
            rwLock_HistStreamDesc.EnterWriteLock();
            try
            {
                bool toBeDeleted = false;

                if (_histStreamDescs.ContainsKey(streamID))
                {
                    toBeDeleted = _histStreamDescs[streamID].ToBeDeleted;
                    _histStreamDescs[streamID].Dispose();
                    _histStreamDescs.TryRemove(streamID, out _);
                }

                OnDeletedHistStreamDescEvent(this, streamID, toBeDeleted);
            }
            finally
            {
                rwLock_HistStreamDesc.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the cached list instance itself, not a copy; the lock covers only reading the
        /// reference, and StartRecordData appends to that same instance.
        /// </summary>
        public override List<TcIoTAlySPRecordData_Desc.Record> getActiveRecordings()
        {
            List<TcIoTAlySPRecordData_Desc.Record> result = null;

            rwLock_Recordings.EnterReadLock();
            try
            {
                result = CurrentRecordings;
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogServerWarning($"Error accessing SlaveRecordings from '{SlvSettings?.StorageInfos.StorageGUID}' : {ex.Message}");
            }
            finally
            {
                rwLock_Recordings.ExitReadLock();
            }

            return result;
        }

        public override List<RecordingStatisticInfo> getActiveRecordingStats()
        {
            return RecordingStatInfo;
        }

        /// <summary>
        /// Returns the current list reference without taking rwLock_ActiveStreams.
        /// </summary>
        public override List<HistoricalStream> getActiveHistoricalStreams()
        {
            return CurrentActiveHistStreams;
        }

        public override List<HistoricalStreamStatisticInfo> getActiveHistStreamStats()
        {
            return HistStreamStatInfo;
        }

        /// <summary>
        /// Builds the record command and adds a local Record entry at once, announced as a Count
        /// update, before the command is sent; the slave's next active-recordings report replaces
        /// the whole list. autostart selects Record_Start_Direct, otherwise Record_Stop.
        /// </summary>
        public override void StartRecordData(Guid recordDataGuid, string topic, Guid recorder, string recorderAlias,
            string recordName, string alias, SymbolMode symMode, List<HistoricalSymbol> symbols,
            Guid symLayout, RingBufferMode ringBfrMode, int ringBfrParam,
            int duration, TimeMode durationMode, ASPMqttConnectionSettings connSettings,
            Guid PipelineGuid, Guid brokerGuid, bool autostart, Guid sourceSysID, string sourceSysIDAlias)
        {
            var cmd = new TcIoTAlySPRecordData_Cmd();
            cmd.RecordDataKey = recordDataGuid;
            cmd.Topic = topic;
            cmd.Recording = autostart ? RecordMode.Record_Start_Direct : RecordMode.Record_Stop;
            cmd.Recorder = recorder;
            cmd.RecordName = recordName;
            cmd.Alias = alias;
            cmd.RecorderAlias = recorderAlias;
            cmd.Mode = symMode;
            cmd.Symbols = symbols;
            cmd.SymbolLayout = symLayout;
            cmd.RingBuffer = ringBfrMode;
            cmd.RingBufferParameter = ringBfrParam;
            cmd.Storage = StorageGuid;
            cmd.Pipeline = PipelineGuid;
            cmd.SubBroker = brokerGuid;
            cmd.Duration = duration;
            cmd.DurationMode = durationMode;
            cmd.SourceSystemID = sourceSysID;
            cmd.SourceSystemIDAlias = sourceSysIDAlias;

            rwLock_Recordings.EnterWriteLock();
            try
            {
                CurrentRecordings.Add(new TcIoTAlySPRecordData_Desc.Record(0, cmd, recordDataGuid));
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogServerWarning($"Error Adding started Record '{recordDataGuid}' : {ex.Message}");
            }
            finally
            {
                rwLock_Recordings.ExitWriteLock();
            }
            // Raised after the lock is released; the command is sent to the slave only after this
            // notification.
            OnNewRecordDataReceived(this, CurrentRecordings, RecordDataUpdateType.Count);

            InternalComm.SendStartRecordData(cmd, connSettings, recordDataGuid);
        }

        /// <summary>
        /// Only topic, recorder, layout, alias, name and mode are filled in; autostart selects
        /// Record_Start_Supervised, otherwise Record_Start.
        /// </summary>
        public override void StopRecordData(Guid recordDataGuid, string topic, Guid recorder, Guid symbolLayout, string alias, bool autostart, string recordName = "")
        {
            var recordData = new TcIoTAlySPRecordData_Cmd();
            recordData.Recording = autostart ? RecordMode.Record_Start_Supervised : RecordMode.Record_Start;
            recordData.Topic = topic;
            recordData.Recorder = recorder;
            recordData.SymbolLayout = symbolLayout;
            recordData.Alias = alias;
            recordData.RecordName = recordName;

            InternalComm.SendStopRecordData(recordData, recordDataGuid);
        }

        public override void CancelAllRecordData()
        {
            InternalComm.SendCancelAllRecordData();
        }

        public override void StartHistoricalStream(Guid globalActiveHistStreamGuid, string topic, Guid layout, string systemID, SymbolMode mode, RawDataFormat outputFormat,
                    uint maxSampleCount, long userSampleTime, long recordingID, long recordID,
                    long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, ASPMqttConnectionSettings connSettings, bool startMode_Paused = false)
        {
            // Argument order differs from this method's signature: recordID is passed before
            // recordingID, and the result topic and connection settings come before the
            // timestamps.
            GetHistoricalStreamInput cmd = new GetHistoricalStreamInput(recordID, recordingID, resultTopic, connSettings,
                startTimestamp, endTimestamp, systemID, topic, layout, mode, maxSampleCount, userSampleTime,
                startMode_Paused, symbols);

            InternalComm.SendStartHistoricalData(cmd, globalActiveHistStreamGuid);
        }

        /// <summary>
        /// This and the following stream commands only forward the result topic and parameters to
        /// the slave; no local cache changes until the slave reports back.
        /// </summary>
        public override void StopHistoricalStream(string resultTopic)
        {
            InternalComm.SendStopHistoricalStream(resultTopic);
        }

        public override void CancelHistoricalStream(string resultTopic)
        {
            InternalComm.SendCancelHistoricalStream(resultTopic);
        }

        public override void CancelAllHistoricalStream()
        {
            InternalComm.SendCancelAllHistoricalStream();
        }

        public override void PauseHistoricalStream(string resultTopic)
        {
            InternalComm.SendPauseHistoricalStream(resultTopic);
        }

        public override void ContinueHistoricalStream(string resultTopic)
        {
            InternalComm.SendContinueHistoricalStream(resultTopic);
        }

        public override void RestartHistoricalStream(string resultTopic, long restartTimeStamp, long userSampleTime)
        {
            InternalComm.SendRestartHistoricalStream(resultTopic, restartTimeStamp, userSampleTime);
        }

        public override void ChangeHistoricalStream(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms)
        {
            InternalComm.SendChangeHistoricalData(topic, maxSmplCnt, maxPkgSize_kb, sendDur_ms);
        }

        public override void DeleteRecords(List<long> recordIDs)
        {
            InternalComm.SendDeleteRecords(recordIDs);
        }

        /// <summary>
        /// Marks a known description so that, when the slave later reports it removed,
        /// deleteHistoricalStreamDesc raises the delete event with toBeDeleted true. The mark is
        /// set without rwLock_HistStreamDesc, and the command is sent even for unknown IDs.
        /// </summary>
        public override void DeleteHistoricalStream(long historicalRecordingID_Storage)
        {
            if(_histStreamDescs.ContainsKey(historicalRecordingID_Storage))
            {
                _histStreamDescs[historicalRecordingID_Storage].ToBeDeleted = true;
            }

            InternalComm.SendDeleteHistoricalStream(historicalRecordingID_Storage);
        }

        /// <summary>
        /// The default of -1 is forwarded to the slave unchanged.
        /// </summary>
        public override void ReloadHistStreamDesc(long historicalRecordingID_Storage = -1)
        {
            InternalComm.SendReloadHistStreamDesc(historicalRecordingID_Storage);
        }

        public override void SetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            InternalComm.SendSetHistoricalProperties(cmd);
        }

        public override string ToString()
        {
            return StorageInfo.StorageName;
        }

        #region private CompareClass

        /// <summary>
        /// Treats two historical streams as equal when their GlobalHistoricalStreamGuid matches,
        /// and hashes that same GUID so that equality and hash codes stay consistent.
        /// </summary>
        private class HistoricalStreamGuidComparer : IEqualityComparer<HistoricalStream>
        {
            public bool Equals(HistoricalStream x, HistoricalStream y)
            {
                return x.GlobalHistoricalStreamGuid == y.GlobalHistoricalStreamGuid;
            }

            public int GetHashCode([DisallowNull] HistoricalStream obj)
            {
                return obj.GlobalHistoricalStreamGuid.GetHashCode();
            }
        }

        #endregion
    }
        
}
