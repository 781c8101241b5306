/*
 * Keeps an in-memory table of active recordings, keyed by record Guid and guarded by a
 * reader-writer lock, and forwards start, stop, ring-buffer and cancel requests to the storage
 * handle. The table is rebuilt from the storage's active records on Start and then kept in sync by
 * the storage's NewRecordDataReceived event. After each sync a description listing every stored
 * recording is raised through NewRecordDataDesc, with status and timestamp updates throttled by a
 * timer. A second, independent part keeps recording templates in a lock-protected dictionary
 * mirrored to files under RecordingTemplates\{StorageGuid}\{TemplateGuid}. Call Start before
 * relying on the table, InitRecordingTemplates before any template member, and Close or Dispose at
 * shutdown.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using System.IO;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Info;
using System.Text;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Logger;
using System.Linq;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using System.Timers;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    /// <summary>
    /// Manages Recording states and settings
    /// </summary>
    public class RecordDataManager : IRecordDataMan, IRecordTemplateMan, IDisposable
    {
        /// <summary>
        /// Cancelled in Close and disposed in Dispose; its token is captured in Start.
        /// </summary>
        private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        private CancellationToken cancelToken;

        /// <summary>
        /// Storage side that owns the recordings: it is queried for active records and receives
        /// every start, stop, update and cancel request.
        /// </summary>
        private IStorageHandle StorageHdl;
        /// <summary>
        /// Supplies MQTT connection settings and the master broker's Guid when a recording or
        /// template gives no broker.
        /// </summary>
        private IBrokerMan BrokerManager;

        /// <summary>
        /// Recording Guid to record descriptor; read and written only while holding rwLock, and
        /// handed out as clones or list copies.
        /// </summary>
        private Dictionary<Guid, TcIoTAlySPRecordData_Desc.Record> RecordDataDic = new Dictionary<Guid, TcIoTAlySPRecordData_Desc.Record>();

        /// <summary>
        /// Milliseconds used both as the timeout for the Try* lock calls and as Stop's first wait
        /// after cancelling.
        /// </summary>
        private const int lockTimeOut = 2000;
        /// <summary>
        /// Guards RecordDataDic only; template data uses objTemplatesLock and the throttle fields
        /// use _pendingDescLock.
        /// </summary>
        private ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Auto-resetting timer that flushes a held-back status or timestamp description once per
        /// update interval.
        /// </summary>
        private System.Timers.Timer recordDataDesc_Timer;


        /// <summary>
        /// Throttle interval in milliseconds, never below the configured minimum after the
        /// constructor clamps it.
        /// </summary>
        private long _recordDataDesc_UpdateInterval;
        /// <summary>
        /// Guards _pendingDesc, _lastSendTimestamp and the timer restarts so the send-now decision
        /// and the timer flush cannot both send the same description.
        /// </summary>
        private readonly object _pendingDescLock = new object();
        /// <summary>
        /// Most recent throttled description not yet sent; null when nothing is waiting. A newer
        /// delta replaces an older one.
        /// </summary>
        private TcIoTAlySPRecordData_Desc _pendingDesc;
        /// <summary>
        /// Environment.TickCount64 value of the last description sent. It starts at 0, so the first
        /// delta is sent at once unless system uptime is still below the interval.
        /// </summary>
        private long _lastSendTimestamp;

        /// <summary>
        /// Raised with a description holding the whole current list of recordings, either at once
        /// or later from the timer.
        /// </summary>
        public event EventHandler<NewRecordDataDescEventArgs> NewRecordDataDesc;

        /// <summary>
        /// The timer is started here, before Start, but it only sends when a delta is pending, so
        /// it stays silent until descriptions start arriving. Example: a requested interval of 100
        /// with a larger configured minimum runs the timer at that minimum.
        /// </summary>
        public RecordDataManager(IStorageHandle storageHdl, IBrokerMan brokerMan, long recordDataDesc_UpdateInterval = ASPConfigSettings_V2.DefaultRecordDataDescUpdateIntervalMs)
        {
            StorageHdl = storageHdl;
            this.BrokerManager = brokerMan;
            //check update interval
            _recordDataDesc_UpdateInterval = Math.Max(recordDataDesc_UpdateInterval, ASPConfigSettings_V2.MinRecordDataDescUpdateIntervalMs);
            recordDataDesc_Timer = new System.Timers.Timer(_recordDataDesc_UpdateInterval);
            recordDataDesc_Timer.AutoReset = true;
            recordDataDesc_Timer.Elapsed += recordDataTimerElapsed;
            recordDataDesc_Timer.Start();
        }

        /// <summary>
        /// Reload runs before the event subscription so the table holds the storage's active
        /// records before any change event is applied to it.
        /// </summary>
        public void Start()
        {
            try
            {
                this.Reload();
                StorageHdl.NewRecordDataReceived += NewRecordDataReceived;
                cancelToken = cancelTokenSource.Token;
            }
            catch (Exception ex)
            {
                // The error is written to the console and rethrown, leaving the caller to decide
                // whether the manager can still be used.
                Console.WriteLine("RecordDataManager Start Error: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Cancels every recording, then waits for storage-side recordings to go inactive and drops
        /// their entries. The returned task finishes when no entries remain or after the retry
        /// limit.
        /// </summary>
        public Task Stop()
        {
            return Task.Run(async () =>
            {
                CancelAllRecordData();

                // Gives the storage time to act on the cancel before the first check.
                await Task.Delay(lockTimeOut);

                // The loop breaks once counter has passed 6, so there are at most eight checks
                // with seven 500 ms pauses between them, after the first 2000 ms wait.
                int counter = 0;
                // Starts true so a write-lock timeout on a pass counts as data still remaining and
                // the loop keeps waiting.
                bool bDataRemains = true;
                while (true)
                {
                    if (rwLock.TryEnterWriteLock(lockTimeOut))
                    {
                        try
                        {
                            // ToList takes a copy so entries can be removed from the dictionary
                            // while iterating.
                            foreach (var recordData in RecordDataDic.ToList())
                            {
                                // Only entries whose storage is no longer active are dropped;
                                // entries of still-active storages are kept for the next pass.
                                if (!StorageHdl.IsActive(recordData.Value.Cmd.Storage))
                                {
                                    this.RecordDataDic.Remove(recordData.Key);
                                }
                            }
                            bDataRemains = RecordDataDic.Any();
                        }
                        finally
                        {
                            rwLock.ExitWriteLock();
                        }
                    }
                    if (!bDataRemains || counter > 6) break;
                    counter++;
                    await Task.Delay(500);
                }
            });
        }

        public void Close()
        {
            StorageHdl.NewRecordDataReceived -= NewRecordDataReceived;
            recordDataDesc_Timer.Elapsed -= recordDataTimerElapsed;
            recordDataDesc_Timer.Stop();

            cancelTokenSource.Cancel();
        }

        #region Recorddata manager

        /// <summary>
        /// Replaces the whole table with the storage's current active records. If the write lock is
        /// not obtained within the timeout, the call returns and leaves the table as it was.
        /// </summary>
        public void Reload()
        {
            if (rwLock.TryEnterWriteLock(lockTimeOut))
            {
                try
                {
                    RecordDataDic.Clear();
                    foreach (var recordData in StorageHdl.AllActiveRecordData)
                    {
                        // Add throws on a duplicate Guid; the finally still releases the lock
                        // before the exception leaves the method.
                        RecordDataDic.Add(recordData.RecordDataGuid, recordData);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Adds a new recordData to the List of cyclic RecordData used for Storage
        /// </summary>
        /// <param name="cmd">Command of the recording</param>
        private Guid addNewRecordData(TcIoTAlySPRecordData_Cmd cmd, long start = 0)
        {
            // The command's key is used when it is set and unused; an empty or already present key
            // gets a fresh Guid, and the collision is logged.
            Guid recordDataGuid = cmd.RecordDataKey;
            if (recordDataGuid == Guid.Empty)
            {
                recordDataGuid = Guid.NewGuid();
            }
            else
            {
                if (Exists(recordDataGuid))
                {
                    recordDataGuid = Guid.NewGuid();
                    ASP_Logging.LogStorageDebug($"RecordData: Given RecordDataGuid {cmd.RecordDataKey} already exists. A new Guid was used for record: {recordDataGuid}.");
                }
            }
            // The start value (0 by default) and the chosen Guid go into the new record before it
            // is stored.
            return addRecordData(new TcIoTAlySPRecordData_Desc.Record(start, cmd, recordDataGuid));
        }

        /// <summary>
        /// Adds a new recordData to the List of cyclic RecordData used for Storage
        /// </summary>
        /// <param name="recordData">RecordData-Dictionary entry</param>
        private Guid addRecordData(TcIoTAlySPRecordData_Desc.Record recordData)
        {
            // The write lock is awaited with no timeout, so the Add always runs under the lock.
            rwLock.EnterWriteLock();
            try
            {
                // Add throws ArgumentException when the Guid is already present; the finally still
                // releases the lock.
                this.RecordDataDic.Add(recordData.RecordDataGuid, recordData);
                return recordData.RecordDataGuid;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Check, whether recordDataGuid exists in Recorddata-List
        /// </summary>
        /// <param name="recordDataGuid">List key (guid)</param>
        public bool Exists(Guid recordDataGuid)
        {
            // A lock timeout is reported as false, the same as a missing key.
            if (rwLock.TryEnterReadLock(lockTimeOut))
            {
                try
                {
                    return this.RecordDataDic.ContainsKey(recordDataGuid);
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes a recordData specified by recorddataGuid from the List of cyclic RecordData used for Storage
        /// </summary>
        /// <param name="recordDataGuid">recordDataGuid is used as List key and stored in RecordDataDescEntry.RecordDataGuid it it's descriptor</param>
        private void removeFromList(Guid recordDataGuid)
        {
            // The upgradeable read lock allows checking for the key first and taking the write
            // lock only when there is something to remove. If either lock times out, the entry
            // stays.
            if (rwLock.TryEnterUpgradeableReadLock(lockTimeOut))
            {
                try
                {
                    if (RecordDataDic.ContainsKey(recordDataGuid) && rwLock.TryEnterWriteLock(lockTimeOut))
                    {
                        try
                        {
                            RecordDataDic.Remove(recordDataGuid);
                        }
                        finally
                        {
                            rwLock.ExitWriteLock();
                        }
                    }
                }
                finally
                {
                    rwLock.ExitUpgradeableReadLock();
                }
            }
        }

        /// <summary>
        /// Empties the table under an untimed write lock.
        /// </summary>
        private void clearList()
        {
            // This call waits for the write lock with no timeout.
            rwLock.EnterWriteLock();
            try
            {
                RecordDataDic.Clear();
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Replaces the entry when its Guid is already present, otherwise adds it. Returns the
        /// record's Guid, or Guid.Empty when the read lock times out and nothing is changed.
        /// </summary>
        private Guid updateOrAddRecordData(TcIoTAlySPRecordData_Desc.Record recordData)
        {
            bool found = false;
            if (rwLock.TryEnterReadLock(lockTimeOut))
            {
                try
                {
                    // The presence check and the write below run under separate locks.
                    found = RecordDataDic.ContainsKey(recordData.RecordDataGuid);
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            else
            {
                return Guid.Empty;
            }
            // The replace path uses an untimed write lock, so it waits as long as needed.
            if (found)
            {
                rwLock.EnterWriteLock();
                try
                {
                    RecordDataDic[recordData.RecordDataGuid] = recordData;
                    return recordData.RecordDataGuid;
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
            else
            {
                return addRecordData(recordData);
            }
        }

        /// <summary>
        /// The getter returns a clone, so changing the result does not change the table; a missing
        /// key makes the dictionary throw KeyNotFoundException.
        /// </summary>
        public TcIoTAlySPRecordData_Desc.Record this[Guid key]
        {
            get
            {
                rwLock.EnterReadLock();
                try
                {
                    return RecordDataDic[key].Clone();
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            set
            {
                rwLock.EnterWriteLock();
                try
                {
                    // A null value is ignored. A non-null value replaces the stored record only
                    // when it differs by the != operator, and a key not in the table throws on
                    // that read.
                    if (value != null)
                    {
                        if (RecordDataDic[key] != value)
                            RecordDataDic[key] = value;
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns a list copy of the records taken under the read lock, so callers can enumerate
        /// it without holding the lock. The records in it are the stored instances, not clones.
        /// </summary>
        private List<TcIoTAlySPRecordData_Desc.Record> GetValues()
        {
            rwLock.EnterReadLock();
            try
            {
                return RecordDataDic.Values.ToList();
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Start recording data and symbol(s) updates from ADS device
        /// </summary>
        /// <param name="cmd">Command to start record</param>
        /// <param name="recordMode">Mode to record</param>
        /// <param name="storageGuid">Storage, where recording should be stored</param>
        /// <param name="topic">Topic to record</param>
        /// <param name="recorder">Recorder, where topic is located</param>
        /// <param name="recorderAlias">RecorderAlias, where topic is located</param>
        /// <param name="recordName">Name of the recording (can be empty)</param>
        /// <param name="alias">Alias for the recording</param>
        /// <param name="symMode">Symbol mode</param>
        /// <param name="symbols">Aditional symbols to record</param>
        /// <param name="symLayout">Symbol Layout to record</param>
        /// <param name="ringBfrMode">RingBufferMode for the recording</param>
        /// <param name="ringBfrParam">RingBufferParam for the recording</param>
        /// <param name="duration">Duration of the recording</param>
        /// <param name="durationMode">DurationMode of the recording</param>
        /// <returns></returns>
        public Guid StartRecordData(TcIoTAlySPRecordData_Cmd cmd, RecordMode recordMode, Guid storageGuid, string topic, Guid recorder, string recorderAlias, string recordName, string alias, SymbolMode symMode, List<HistoricalSymbol> symbols, Guid symLayout, CleanupMode ringBfrMode, int ringBfrParam, int duration, TimeMode durationMode, Guid PipelineGuid, Guid brokerGuid = default(Guid), bool recordFromInternal = false, TcIoTAlySPRecordSourceMetadata sourceMetadata = null)
        {
            // Returns Guid.Empty and logs a warning when the storage is unknown or not active;
            // nothing is added to the table in those cases.
            if (StorageHdl.Contains(storageGuid))
            {
                if (StorageHdl.IsActive(storageGuid))
                {
                    // Only AutoStart and Start (command) starts are rejected as duplicates. For other modes,
                    // addNewRecordData gives the record a fresh Guid when the key is in use.
                    if(recordMode == RecordMode.AutoStart || recordMode == RecordMode.Start)
                    {
                        // A duplicate start returns the existing key, so the caller sees the same
                        // Guid as the running recording.
                        if (cmd.RecordDataKey != Guid.Empty && this.Exists(cmd.RecordDataKey))
                        {
                            ASP_Logging.LogStorageSpecificWarning($"Record '{cmd.RecordName}' [{cmd.Alias}] is already running under RecordDataGuid {cmd.RecordDataKey}. Start request ignored.", storageGuid);
                            return cmd.RecordDataKey;
                        }
                    }

                    //Add RecordData to cyclic datalist
                    var recordGuid = addNewRecordData(cmd);

                    // Chooses the MQTT settings: none for internal recording, the master broker's
                    // settings and Guid when no broker is given, otherwise the given broker's
                    // settings.
                    ASPMqttConnectionSettings connSettings = new ASPMqttConnectionSettings() { TcpBufferSize = ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize };
                    if (recordFromInternal)
                    {
                        connSettings = null;
                    }
                    else if (brokerGuid == Guid.Empty)
                    {
                        connSettings = BrokerManager.MasterBroker.ConnSettings;
                        brokerGuid = BrokerManager.MasterBroker.BrokerGuid;
                    }
                    else
                    {
                        connSettings = BrokerManager.GetBroker(brokerGuid).ConnSettings;
                    }

                    //sent request to storage
                    StorageHdl.StartRecordData(recordGuid, connSettings, storageGuid, topic, recorder, recorderAlias, recordName, alias, symMode, symbols, symLayout, ringBfrMode, ringBfrParam, duration, durationMode, PipelineGuid, brokerGuid, (recordMode == RecordMode.AutoStart), cmd.SourceSystemID, cmd.SourceSystemIDAlias, sourceMetadata);
                    return recordGuid;
                }
                else
                {
                    ASP_Logging.LogStorageWarning($"Cannot start Record '{cmd.RecordName}', because Storage [{storageGuid}] is not online.");
                }
            }
            else
            {
                ASP_Logging.LogStorageWarning($"Cannot start Record '{cmd.RecordName}', because Storage [{storageGuid}] does not exist.");
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Stop recording specified by Cmd of RecordData-Entry, Storage, Topic, Recorder, Layout
        /// </summary>
        /// <param name="cmd">used to get parameters send to Storage to stop</param>
        /// <param name="storageGuid">Guid, where the Recording is stored</param>
        /// <param name="topic">Topic the Recording records</param>
        /// <param name="recorder">Recorder where the topic is stored</param>
        /// <param name="symbolLayout">Symbollayout</param>
        /// <param name="alias">Alias what the Recording was started with</param>
        /// <param name="recordName">RecordingName</param>
        public void StopRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid storageGuid, string topic, Guid recorder, Guid symbolLayout, string alias, string recordName = "")
        {
            // A command that carries a record key stops that record directly; otherwise the record
            // is looked up by its command fields.
            if (cmd.RecordDataKey != Guid.Empty)
            {
                StopRecordData(cmd.RecordDataKey);
            }
            else
            {
                // A default entry with an empty key, so a read-lock timeout or no match both end
                // in the not-found warning below.
                System.Collections.Generic.KeyValuePair<Guid, TcIoTAlySPRecordData_Desc.Record> recordData = new System.Collections.Generic.KeyValuePair<Guid, TcIoTAlySPRecordData_Desc.Record>(Guid.Empty, new TcIoTAlySPRecordData_Desc.Record());

                // Find the Record with params of the command
                if (rwLock.TryEnterReadLock(lockTimeOut))
                {
                    try
                    {
                        // The match always uses the command's Topic, Recorder and Alias plus
                        // storageGuid. The record name is added only when one is passed, and the
                        // symbol layout only when the command's layout is not empty.
                        // FirstOrDefault takes the first match and returns a default pair with an
                        // empty key when none match.
                        if (recordName == "")
                        {
                            if (cmd.SymbolLayout == Guid.Empty)
                            {
                                recordData = RecordDataDic.FirstOrDefault(r => r.Value.Cmd.Topic == cmd.Topic
                                                                            && r.Value.Cmd.Recorder == cmd.Recorder
                                                                            && r.Value.Cmd.Alias == cmd.Alias
                                                                            && r.Value.Cmd.Storage == storageGuid);
                            }
                            else
                            {
                                recordData = RecordDataDic.FirstOrDefault(r => r.Value.Cmd.Topic == cmd.Topic
                                                                                && r.Value.Cmd.Recorder == cmd.Recorder
                                                                                && r.Value.SymbolLayout == cmd.SymbolLayout
                                                                                && r.Value.Cmd.Alias == cmd.Alias
                                                                                && r.Value.Cmd.Storage == storageGuid);
                            }
                        }
                        else
                        {
                            if (cmd.SymbolLayout == Guid.Empty)
                            {
                                recordData = RecordDataDic.FirstOrDefault(r => r.Value.RecordName == recordName
                                                                            && r.Value.Cmd.Topic == cmd.Topic
                                                                            && r.Value.Cmd.Recorder == cmd.Recorder
                                                                            && r.Value.Cmd.Alias == cmd.Alias
                                                                            && r.Value.Cmd.Storage == storageGuid);
                            }
                            else
                            {
                                recordData = RecordDataDic.FirstOrDefault(r => r.Value.RecordName == recordName
                                                                                && r.Value.Cmd.Topic == cmd.Topic
                                                                                && r.Value.Cmd.Recorder == cmd.Recorder
                                                                                && r.Value.SymbolLayout == cmd.SymbolLayout
                                                                                && r.Value.Cmd.Alias == cmd.Alias
                                                                                && r.Value.Cmd.Storage == storageGuid);
                            }
                        }
                    }
                    finally
                    {
                        rwLock.ExitReadLock();
                    }
                }

                // Stop the found Record
                if (recordData.Key != Guid.Empty)
                {
                    // This is called after the read lock is released, because the Guid overload
                    // takes the write lock itself.
                    StopRecordData(recordData.Key);
                }
                else
                {
                    ASP_Logging.LogStorageWarning($"Could not find Record to stop with the specified Parameters [Topic: {cmd.Topic}; Recorder: {cmd.Recorder}; SymbolLayout: {cmd.SymbolLayout}; Alias: {cmd.Alias}; Storage: {storageGuid}" + (recordName == "" ? "" : $"RecordName: {recordName}") + $"]");
                }
            }
        }

        /// <summary>
        /// Stop recording specified by RecordDataGuid
        /// </summary>
        /// <param name="recordDataGuid">Guid to stop</param>
        public void StopRecordData(Guid recordDataGuid)
        {
            // Holds the write lock while the storage is told to stop, so no other table change can
            // run during that call. The entry is not removed here; entries leave the table through
            // NewRecordDataReceived, Stop, Reload or clearList.
            if (rwLock.TryEnterWriteLock(lockTimeOut))
            {
                try
                {
                    if (!RecordDataDic.TryGetValue(recordDataGuid, out var recordData))
                    {
                        ASP_Logging.LogStorageWarning($"Can not stop Record [{recordDataGuid}]: entry was removed before StopRecordData could be called.");
                        return;
                    }

                    var cmd = recordData.Cmd;
                    if (cmd == null)
                    {
                        ASP_Logging.LogStorageWarning($"Can not stop Record [{recordDataGuid}]: No command in RecordDictionary found.");
                        return;
                    }

                    // The record's own name is sent only when it differs from the command's name.
                    // Example: command name "Run" and record name "Run_2" send "Run_2"; equal
                    // names send an empty string.
                    string nameOverride = cmd.RecordName != recordData.RecordName ? recordData.RecordName : string.Empty;

                    // Every stop detail comes from the stored record. The AutoStart flag is
                    // derived from the command's recording mode.
                    StorageHdl.StopRecordData(recordDataGuid, cmd.Storage, cmd.Topic, cmd.Recorder, recordData.SymbolLayout, cmd.Alias, cmd.Recording == RecordMode.AutoStart, nameOverride);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns a clone, or null when the Guid is missing or the read lock times out.
        /// </summary>
        public TcIoTAlySPRecordData_Desc.Record GetRecordData(Guid recordDataGuid)
        {
            if (rwLock.TryEnterReadLock(lockTimeOut))
            {
                try
                {
                    if (RecordDataDic.ContainsKey(recordDataGuid))
                    {
                        return RecordDataDic[recordDataGuid].Clone();
                    }
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            return null;
        }

        public List<TcIoTAlySPRecordData_Desc.Record> GetAllRecordData()
        {
            return this.GetValues();
        }

        /// <summary>
        /// Returns true after sending new ring-buffer settings to the storage, and false when the
        /// record is unknown, has no command, or already has the same mode and parameter. The table
        /// is not changed here; the storage is the one that applies the settings.
        /// </summary>
        public bool UpdateRecordDataRingBuffer(Guid recordDataGuid, CleanupMode ringBufferMode, int ringBufferParameter)
        {
            TcIoTAlySPRecordData_Desc.Record rec = GetRecordData(recordDataGuid);
            if (rec?.Cmd != null)
            {
                if (rec.Cmd.RingBuffer == ringBufferMode && rec.Cmd.RingBufferParameter == ringBufferParameter)
                {
                    // No changes
                    return false;
                }
                StorageHdl.UpdateRecordData(recordDataGuid, rec.Cmd.Storage, rec.Cmd.Topic, rec.Cmd.Recorder, rec.SymbolLayout, rec.Cmd.Alias, ringBufferMode, ringBufferParameter, rec.RecordName);
                return true;
            }
            return false;
        }

        public void CancelAllRecordData()
        {
            // Cancels every recording, including ones not in this table.
            StorageHdl.CancelAllRecordData();
        }

        /// <summary>
        /// Triggert Dataevent, when new data is received from Storage
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">EventArgs with updateData</param>
        private void NewRecordDataReceived(object sender, NewRecordDataEventArgs e)
        {
            try
            {
                var oldData = GetValues();
                // A null event or a null list is treated as an empty list, which marks every
                // stored record for removal.
                var receivedData = e?.RecordData ?? Enumerable.Empty<TcIoTAlySPRecordData_Desc.Record>();

                // Removals compare by record Guid only, through RecordDataGuidComparer. Adds and
                // updates use the records' default equality. Example: stored {A, B} and received
                // {B2, C}, where B2 has B's Guid but is unequal to B: A is removed, then B2
                // replaces B and C is added.
                var recordsToRemove = oldData.Except(receivedData, new TcIoTAlySPRecordData_Desc.RecordDataGuidComparer()).ToList();
                var recordsToUpdateOrAdd = receivedData.Except(oldData).ToList();

                // If no changes, exit
                if (recordsToRemove.Count == 0 && recordsToUpdateOrAdd.Count == 0)
                    return;

                // removed
                foreach (var record in recordsToRemove)
                {
                    removeFromList(record.RecordDataGuid);
                }

                // update or add
                foreach (var record in recordsToUpdateOrAdd)
                {
                    updateOrAddRecordData(record);
                }

                // The description carries a fresh copy of every record now in the table, not only
                // the changed ones.
                var partialDesc = new TcIoTAlySPRecordData_Desc(false)
                {
                    Recordings = GetValues()
                };
                
                InvokeNewRecordDataDesc(sender, partialDesc, e.UpdateType);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning("Error Receiving RecordDataDesc from Storage: " + ex.Message);
            }
        }
        /// <summary>
        /// Sends full-state updates at once and limits status and timestamp updates to one per
        /// interval. Any update type not listed matches no case and is not sent.
        /// </summary>
        private void InvokeNewRecordDataDesc(object sender, TcIoTAlySPRecordData_Desc desc, RecordDataUpdateType updateType)
        {
            switch (updateType)
            {
                // Full state
                case RecordDataUpdateType.Changed_addedOrRemoved:
                case RecordDataUpdateType.unspecified:
                    // List changes and unspecified (full) updates are always sent at once. Any pending delta is dropped because
                    // the desc sent now already holds the full current list of recordings.
                    lock (_pendingDescLock)
                    {
                        _pendingDesc = null;
                        // Resetting the timestamp and restarting the timer puts the next timer
                        // flush a full interval after this send.
                        _lastSendTimestamp = Environment.TickCount64;
                        recordDataDesc_Timer.Stop();
                        recordDataDesc_Timer.Start();
                    }
                    NewRecordDataDesc?.Invoke(sender, new NewRecordDataDescEventArgs(desc));
                    break;

                // Delta/Change notifies
                case RecordDataUpdateType.statusUpdate:
                case RecordDataUpdateType.timestampUpdate:
                    {
                        bool sendNow;
                        lock (_pendingDescLock)
                        {
                            // Example with a 1000 ms interval and a send at t=0: a status update
                            // at t=300 is held, one at t=600 replaces it, and the timer tick at
                            // t=1000 sends the t=600 description. An update at t=1200 or later is
                            // sent at once.
                            sendNow = Environment.TickCount64 - _lastSendTimestamp >=
                                      _recordDataDesc_UpdateInterval;
                            if (sendNow)
                            {
                                _pendingDesc = null;
                                _lastSendTimestamp = Environment.TickCount64;
                                recordDataDesc_Timer.Stop();
                                recordDataDesc_Timer.Start();
                            }
                            else
                            {
                                _pendingDesc = desc;
                            }
                        }
                        if (sendNow)
                        {
                            // The event is raised outside _pendingDescLock, so handlers never run
                            // while holding it.
                            NewRecordDataDesc?.Invoke(sender, new NewRecordDataDescEventArgs(desc));
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Triggert if Update-timer elapsed, checkls wether udated since last time and sends update
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">EventArgs</param>
        private void recordDataTimerElapsed(object sender, ElapsedEventArgs e)
        {
            TcIoTAlySPRecordData_Desc snapshot;
            lock (_pendingDescLock)
            {
                // Taking and clearing the pending description inside the lock stops a concurrent
                // send-now path from sending the same description again.
                snapshot = _pendingDesc;
                _pendingDesc = null;
                if (snapshot != null)
                {
                    // The send time is refreshed only when something is sent, so an idle tick does
                    // not hold back the next delta.
                    _lastSendTimestamp = Environment.TickCount64;
                }
            }
            if (snapshot != null)
            {
                NewRecordDataDesc?.Invoke(sender, new NewRecordDataDescEventArgs(snapshot));
            }
        }

        #endregion

        #region Template manager


        public event EventHandler<NewRecordingTemplateEventArgs> RecordingTemplateAddedOrUpdated;

        public event EventHandler<DeletedRecordingTemplateEventArgs> RecordingTemplateDeleted;


        /// <summary>
        /// Null until InitRecordingTemplates runs, so template members need that call first.
        /// </summary>
        private Dictionary<Guid, TcIoTAlySPRecordingTemplate_Desc> _RecordingTemplates;
        /// <summary>
        /// Returns a new dictionary of cloned templates taken under the template lock, so callers
        /// cannot change the stored ones through it.
        /// </summary>
        public Dictionary<Guid, TcIoTAlySPRecordingTemplate_Desc> RecordingTemplates
        {
            get
            {
                lock (objTemplatesLock)
                {
                    return _RecordingTemplates.ToDictionary(entry => entry.Key, entry => entry.Value.Clone());
                }
            }
        }

        public static string sRecordingTemplates_Foldername = "RecordingTemplates";
        /// <summary>
        /// Root of the template files, one subfolder per storage Guid holding one file per template
        /// Guid.
        /// </summary>
        public static string sRecordingTemplates_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, sRecordingTemplates_Foldername);

        protected object objTemplatesLock = new object();

        /// <summary>
        /// Creates the dictionary, deletes template folders whenever a storage is removed, and
        /// loads the saved templates.
        /// </summary>
        public void InitRecordingTemplates()
        {
            _RecordingTemplates = new Dictionary<Guid, TcIoTAlySPRecordingTemplate_Desc>();
            StorageHdl.StorageRemoved += OnSlaveRemoved;

            LoadAllTemplates();
        }

        /// <summary>
        /// Loads all recording templates from the files located in the templates directory
        /// </summary>
        private void LoadAllTemplates()
        {
            try
            {
                if (Directory.Exists(sRecordingTemplates_FolderPath))
                {
                    // Each subfolder name must parse as a Guid. A name that doesn't makes
                    // Guid.Parse throw, and the outer catch logs it and ends the scan.
                    foreach (string folder in Directory.EnumerateDirectories(sRecordingTemplates_FolderPath).ToArray())
                    {
                        if (this.StorageHdl.Contains(Guid.Parse(Path.GetFileName(folder))))
                        {
                            foreach (string file in Directory.EnumerateFiles(folder).ToArray())
                            {
                                using (StreamReader streamreader = new StreamReader(file))
                                {
                                    // The file text is turned back into bytes with
                                    // Encoding.Default before parsing, and the file name is not
                                    // used. A file that fails to parse throws out to the outer
                                    // catch.
                                    TcIoTAlySPRecordingTemplate_Desc c = new TcIoTAlySPRecordingTemplate_Desc(Encoding.Default.GetBytes(streamreader.ReadToEnd()), false);
                                    lock (objTemplatesLock)
                                    {
                                        try
                                        {
                                            // A template Guid already loaded makes Add throw; it
                                            // is logged and loading goes on with the next file.
                                            _RecordingTemplates.Add(c.RecordingTemplateGuid, c);
                                        }
                                        catch (System.Exception ex)
                                        {
                                            ASP_Logging.LogServerError(ex.Message, ex.StackTrace);
                                        }
                                    }

                                }
                            }
                        }
                        else
                        {
                            //delete template configs if there is no storage with that guid (storage does not exist in this context)
                            deleteStorageTemplatesFolder(Guid.Parse(Path.GetFileName(folder)));
                        }
                    }
                }
                else
                {
                    // The root folder is created on first use, so nothing is loaded that time.
                    Directory.CreateDirectory(sRecordingTemplates_FolderPath);
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// The clear and the reload take the lock separately, so a reader in between can see an
        /// empty template set.
        /// </summary>
        public void ReloadTemplates()
        {
            // reset templates dictionary and load anew
            lock (objTemplatesLock)
            {
                _RecordingTemplates.Clear();
            }
            LoadAllTemplates();
        }

        /// <summary>
        /// Changes an existing template or creates a new one, then saves it to disk and raises
        /// RecordingTemplateAddedOrUpdated. Nothing is saved or raised when no change is made or
        /// creation is refused.
        /// </summary>
        public void UpdateOrAddRecordingTemplate(Guid templateGuid, TcIoTAlySPRecordData_Cmd cmd, string comment)
        {
            TcIoTAlySPRecordingTemplate_Desc desc = null;
            lock (objTemplatesLock)
            {
                if (_RecordingTemplates.ContainsKey(templateGuid))
                {
                    bool updateCurrentTemplate = false;
                    // Update the existing template
                    if (cmd != null && cmd.Topic != string.Empty && !cmd.Equal(_RecordingTemplates[templateGuid].RecordingCmd, true, true))
                    {
                        Guid oldStorage = _RecordingTemplates[templateGuid].RecordingCmd.Storage;
                        // An empty storage falls back to the default storage before it is compared
                        // with the old one.
                        if (cmd.Storage == Guid.Empty)
                        {
                            cmd.Storage = StorageHdl.DefaultStorageGuid;
                        }
                        // The file path includes the storage Guid, so moving a template to another
                        // storage deletes the file in the old storage folder; the new one is
                        // written below.
                        if (oldStorage != cmd.Storage && File.Exists(Path.Combine(sRecordingTemplates_FolderPath, oldStorage.ToString(), templateGuid.ToString())))
                        {
                            File.Delete(Path.Combine(sRecordingTemplates_FolderPath, oldStorage.ToString(), templateGuid.ToString()));
                        }
                        _RecordingTemplates[templateGuid].RecordingCmd = cmd;
                        updateCurrentTemplate = true;
                    }
                    // A null comment leaves the stored comment unchanged; an empty string replaces
                    // it.
                    if (comment != null && !comment.Equals(_RecordingTemplates[templateGuid].Comment))
                    {
                        _RecordingTemplates[templateGuid].Comment = comment;
                        updateCurrentTemplate = true;
                    }
                    if (updateCurrentTemplate)
                    {
                        desc = _RecordingTemplates[templateGuid];
                    }
                    else
                        ASP_Logging.LogStorageInfo("Configuration with Guid " + templateGuid.ToString() + " not updated, because no difference in given Cmd or Comment of Configuration.");
                }
                else
                {
                    //check Topic - sometimes twincat deletes the entry, thus the cmd is equal to default
                    if (cmd != null && cmd.Topic != string.Empty)
                    {
                        // Creation is refused when any stored template has the same recording
                        // identity as the command, even under another Guid.
                        if (!_RecordingTemplates.Values.Any(r => r.RecordingCmd.MatchesRecordingIdentity(cmd)))
                        {
                            // Create a new template
                            desc = new TcIoTAlySPRecordingTemplate_Desc(false);
                            desc.RecordingTemplateGuid = templateGuid;
                            desc.Comment = comment == null ? string.Empty : comment;
                            desc.RecordingCmd = cmd;

                            // add broker -> replace with master if empty
                            if (desc.RecordingCmd.SubBroker == Guid.Empty)
                            {
                                desc.RecordingCmd.SubBroker = BrokerManager.MasterBroker.BrokerGuid;
                            }

                            // add storage -> replace with default if empty
                            if (desc.RecordingCmd.Storage == Guid.Empty)
                            {
                                desc.RecordingCmd.Storage = StorageHdl.DefaultStorageGuid;
                            }

                            _RecordingTemplates.Add(templateGuid, desc);
                        }
                        else
                        {
                            // Finds the existing template by Topic, Recorder, SymbolLayout and
                            // Alias for the log message.
                            Guid existingGuid = _RecordingTemplates.Values.Where(r => r.RecordingCmd.Topic == cmd.Topic && r.RecordingCmd.Recorder == cmd.Recorder && r.RecordingCmd.SymbolLayout == cmd.SymbolLayout && r.RecordingCmd.Alias == cmd.Alias ).First().RecordingTemplateGuid;
                            ASP_Logging.LogStorageInfo("Configuration not created, because some Configuration already exists with given Topic, Recorder, Layout and Alias. Configuration has Guid " + existingGuid.ToString() + ".");
                        }
                    }
                }
            }
            // Disk writes and the event run outside the template lock, using the desc chosen
            // above.
            if (desc != null)
            {
                // save the template to RecordingTemplates\{StorageGuid}\{TemplateGuid}

                if (!Directory.Exists(Path.Combine(sRecordingTemplates_FolderPath, desc.RecordingCmd.Storage.ToString())))
                {
                    Directory.CreateDirectory(Path.Combine(sRecordingTemplates_FolderPath, desc.RecordingCmd.Storage.ToString()));
                }

                // OpenOrCreate does not truncate, so the stream is emptied first. Without that, a
                // shorter text would leave the end of the old file behind.
                using (StreamWriter streamwriter = new StreamWriter(File.Open(Path.Combine(sRecordingTemplates_FolderPath, desc.RecordingCmd.Storage.ToString(), desc.RecordingTemplateGuid.ToString()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)))
                {
                    // Overwrite old content by emptying the stream
                    streamwriter.BaseStream.SetLength(0);
                    streamwriter.Write(desc.ToString());
                    streamwriter.Close();
                }
                // Raised after the file is written, with the stored template itself rather than a
                // clone.
                RecordingTemplateAddedOrUpdated?.Invoke(this, new NewRecordingTemplateEventArgs(desc));
            }
        }

        /// <summary>
        /// Deletes the Template folder in that case where a Storage is removed
        /// </summary>
        /// <param name="storageGuid"></param>
        private void deleteStorageTemplatesFolder(Guid storageGuid)
        {
            try
            {
                if (Directory.Exists(Path.Combine(sRecordingTemplates_FolderPath, storageGuid.ToString())))
                {
                    foreach (string file in Directory.EnumerateFiles(Path.Combine(sRecordingTemplates_FolderPath, storageGuid.ToString())).ToArray())
                    {
                        File.Delete(file);
                    }

                    Directory.Delete(Path.Combine(sRecordingTemplates_FolderPath, storageGuid.ToString()));
                }

            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Error deleting Storage Templates: " + ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// The Guid must be a known template: looking it up for the file path throws
        /// KeyNotFoundException otherwise, before anything is deleted.
        /// </summary>
        public void DeleteRecordingTemplate(Guid templateGuid)
        {
            lock (objTemplatesLock)
            {
                if (File.Exists(Path.Combine(sRecordingTemplates_FolderPath, _RecordingTemplates[templateGuid].RecordingCmd.Storage.ToString(), templateGuid.ToString())))
                {
                    File.Delete(Path.Combine(sRecordingTemplates_FolderPath, _RecordingTemplates[templateGuid].RecordingCmd.Storage.ToString(), templateGuid.ToString()));
                }

                _RecordingTemplates.Remove(templateGuid);

                // Raised while still holding the template lock, so handlers run under it.
                RecordingTemplateDeleted?.Invoke(this, new DeletedRecordingTemplateEventArgs(templateGuid));
            }

        }

        #endregion

        #region IDisposable Support
        private bool _disposed = false;

        /// <summary>
        /// Stops and disposes the timer and disposes the token source and the table lock. After
        /// this, the record-table members can no longer take the lock.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guarded by _disposed so repeated calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    recordDataDesc_Timer.Elapsed -= recordDataTimerElapsed;
                    recordDataDesc_Timer.Stop();
                    recordDataDesc_Timer.Dispose();
                    cancelTokenSource.Dispose();
                    rwLock.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Recursively deletes the removed storage's template folder. In-memory templates for that
        /// storage stay until ReloadTemplates or a restart.
        /// </summary>
        private void OnSlaveRemoved(object sender, StorageRemovedEventArgs e)
        {
            if (Directory.Exists(Path.Combine(sRecordingTemplates_FolderPath, e.StorageInfo.StorageGUID.ToString())))
            {
                Directory.Delete(Path.Combine(sRecordingTemplates_FolderPath, e.StorageInfo.StorageGUID.ToString()), true);
            }
        }
        #endregion
    }
}
