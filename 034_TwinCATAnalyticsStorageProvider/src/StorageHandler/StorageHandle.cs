/*
 * Routes between the service and per-storage slave controllers held in a concurrent dictionary
 * keyed by storage guid. Init must run first: it opens the store manager, reads the settings
 * files, and creates and wires one controller per storage. Start then launches each controller on
 * the thread pool, Stop waits for all of them, and Close removes them and disconnects the store.
 * Events from each controller's command and cleanup channels are raised again on this object with
 * storage-local ids translated to master ids through the store manager. Outgoing calls translate
 * master ids back to a storage and its local id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler
{
    /// <summary>
    /// The service's view of all storages: keeps the configured storages (settings files in
    /// SlaveSettings.StorageFolderPath, ids in the SQLite "StoragesDB" of
    /// StorageHandlerStoreManager), runs one storage slave process per storage through a
    /// StorageSlave_Controller and routes commands to it. Recording, record and stream ids of a
    /// storage are mapped to master ids that are unique over all storages.
    /// </summary>
    public class StorageHandle : IStorageHandle, IStorageController
    {
        /// <summary>
        /// When this is null, AddStorage returns before any other use of it and no storage is
        /// added.
        /// </summary>
        private readonly InternalCommunication_Master InternalComm;
        /// <summary>
        /// One controller per storage guid; TryAdd in AddStorage keeps a guid from getting a second
        /// controller.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, StorageSlave_Controller> Storages = new();
        /// <summary>
        /// Null until Init runs. Members that use it with ?. or a null check fall back to 0, -1 or
        /// false, while the target info methods use it without a check and need Init to have run.
        /// </summary>
        private StorageHandlerStoreManager StoreMan;
        private Guid _DefaultStorageGuid;

        public StorageHandle(InternalCommunication_Master internalComm)
        {
            InternalComm = internalComm;
        }

        #region Events
        public event EventHandler<Guid> DefaultStorageChanged;
        public event EventHandler<NewStorageEventArgs> NewStorage;
        public event EventHandler<StorageRemovedEventArgs> StorageRemoved;
        public event EventHandler<UpdatedStorageEventArgs> StorageUpdated;
        public event EventHandler<SlaveStateChangedEventArgs> SlaveStateChanged;
        public event EventHandler<SlaveOnlineChangedEventArgs> SlaveOnlineChanged;
        public event EventHandler<FatalErrorEventArgs> FatalErrorOccured;
        public event EventHandler<NewHistStreamDescriptionEventArgs> NewHistStreamDesc;
        public event EventHandler<HistStreamDescReleasedEventArgs> HistStreamDescReleased;
        public event EventHandler<MultipleStreamDescReleasedEventArgs> MultipleHistStreamDescReleased;
        public event EventHandler<HistStreamDescReleasedEventArgs> HistStreamDescForceRelease;
        public event EventHandler<NewStreamDescriptionEventArgs> NewStreamDesc;
        public event EventHandler<StreamDescReleasedEventArgs> StreamDescReleased;
        public event EventHandler<NewStreamSymbolInfoEventArgs> NewStreamSymInfo;
        public event EventHandler<StreamSymInfoReleasedEventArgs> StreamSymInfoReleased;
        public event EventHandler<NewRecordDataEventArgs> NewRecordDataReceived;
        public event EventHandler<NewHistStreamsEventArgs> NewActiveHistoricalStreamReceived;
        public event EventHandler<StorageMessageEventArgs> NewMessage;
        public event EventHandler<StorageStatisticDescriptionEventArgs> NewSlaveStatisticDesc;
        public event EventHandler<CleanupDescReceivedEventArgs> CleanupDescReceived;
        #endregion

        #region Properties
        public bool ValidLicense { get; set; }

        public Guid DefaultStorageGuid => _DefaultStorageGuid;

        /// <summary>
        /// Builds a new list on each read from the descriptions the controllers hold at that
        /// moment.
        /// </summary>
        public List<AlySPStorageSlave_Desc> AvailableSlaveDescs => Storages.Values.Select(s => s.Desc).ToList();

        /// <summary>The descriptions of the storages that are online.</summary>
        public List<AlySPStorageSlave_Desc> ActiveSlaveDescriptions => AvailableSlaveDescs.Where(d => d.Online).ToList();

        public List<StorageSlaveInfo> AvailableSlaveInfos => AvailableSlaveDescs.Select(d => d.Info).ToList();

        public int AllRecordingsCount => StoreMan?.getAllRecordingCount() ?? 0;

        /// <summary>
        /// ToList gathers the records across all storages once, so callers enumerate a fixed
        /// snapshot and not a query that runs again.
        /// </summary>
        public IEnumerable<TcIoTAlySPRecordData_Desc.Record> AllActiveRecordData => Storages.Values.SelectMany(s => s.Commands.CurrentRecordings).ToList();

        public IEnumerable<HistoricalStream> AllActiveHistStreams => Storages.Values.SelectMany(s => s.Commands.ActiveHistoricalStreams).ToList();

        /// <summary>
        /// Null when the default storage is unknown or has not reported statistics yet.
        /// </summary>
        public StorageStatisticInfo DefaultStorageStatistics =>
            Storages.TryGetValue(_DefaultStorageGuid, out var storage) ? storage.Commands.SlvStatisticInfo?.StorageStatistics : null;
        #endregion

        #region Start / Stop
        /// <summary>
        /// Reads the configured storages and creates their controllers (not yet started). Without
        /// any storage a local analytics file storage is created; a default storage that is not
        /// configured is replaced by the first storage.
        /// </summary>
        public void Init(Guid defaultStorageGuid)
        {
            // The store must be connected before AddStorage, which writes a storage mapping for
            // each new guid.
            StoreMan = new StorageHandlerStoreManager(ASPDefinitions.sConfigFolderPath);
            StoreMan.Connect();

            var settingsList = new List<SlaveSettings_WithType>();
            if (Directory.Exists(SlaveSettings.StorageFolderPath))
            {
                foreach (string file in Directory.GetFiles(SlaveSettings.StorageFolderPath))
                {
                    // Only files named by a guid count as storage settings, and that guid is what
                    // CreateFromFile receives.
                    if (!Guid.TryParse(Path.GetFileName(file), out Guid guid))
                        continue;
                    var settings = SlaveSettingsFactory.CreateFromFile(guid);
                    if (settings != null)
                        settingsList.Add(settings);
                    else
                        ASP_Logging.LogStorageWarning($"Storage settings [{guid}] could not be read.");
                }
            }

            // The fallback storage is created only when no settings were read at all: the folder
            // is missing, it holds no guid-named file, or every file failed to read. Save persists
            // the new settings before the storage is added.
            if (settingsList.Count == 0)
            {
                var settings = SlaveSettingsFactory.CreateByType(eStoreType.AnalyticsFile);
                if (settings != null)
                {
                    settings.StorageInfos.StorageName = "Local AnalyticsFile Storage";
                    settings.Save();
                    settingsList.Add(settings);
                    ASP_Logging.LogStorageInfo($"No storage configured: created the local analytics file storage [{settings.StorageInfos.StorageGUID}].");
                }
            }

            // A storage whose communication cannot be created is logged and left out, while the
            // default choice below still goes by settingsList and not by Storages.
            foreach (var settings in settingsList)
                AddStorage(settings);

            _DefaultStorageGuid = defaultStorageGuid;
            // Example: the default guid G is not among the storages and two settings were read, so
            // the default becomes the first one read and DefaultStorageChanged fires once. When G
            // is known nothing fires, and with no settings at all G stays as passed.
            if (!Storages.ContainsKey(defaultStorageGuid) && settingsList.Count > 0)
            {
                _DefaultStorageGuid = settingsList[0].StorageInfos.StorageGUID;
                DefaultStorageChanged?.Invoke(this, _DefaultStorageGuid);
            }
        }

        public void Start()
        {
            // StartNewStorage puts each start on the thread pool, so Start returns before any
            // storage is online.
            foreach (Guid guid in Storages.Keys)
                StartNewStorage(guid);
        }

        public Task Stop()
        {
            // Each controller stops on its own pool thread with a one-minute timeout, so the waits
            // overlap and the returned task completes when the slowest one finishes.
            return Task.WhenAll(Storages.Values.Select(s => Task.Run(() => s.StopAndWaitForShutdown(TimeSpan.FromMinutes(1)))));
        }

        public void Close()
        {
            // The keys are copied first because RemoveStorage removes entries from the dictionary
            // during the loop.
            foreach (Guid guid in Storages.Keys.ToList())
                RemoveStorage(guid);
            StoreMan?.Disconnect();
        }
        #endregion

        #region IStorageController
        /// <summary>
        /// Starts the storage; a storage that is not known yet is read from its settings file
        /// first.
        /// </summary>
        public void StartNewStorage(Guid storageGuid)
        {
            // A known storage is started again without reading its settings; an unknown one is
            // created from its settings file, which also raises NewStorage.
            if (!Storages.TryGetValue(storageGuid, out var storage))
            {
                var settings = SlaveSettingsFactory.CreateFromFile(storageGuid);
                if (settings == null)
                {
                    ASP_Logging.LogStorageWarning($"Cannot start storage [{storageGuid}]: no settings found.");
                    return;
                }
                storage = AddStorage(settings);
                if (storage == null)
                    return;
            }
            // The start task is not awaited, so this returns at once.
            Task.Run(storage.Start);
        }

        public void StopStorage(Guid storageGuid)
        {
            // An unknown guid is ignored without the warning that TryGetStorage would log.
            if (Storages.TryGetValue(storageGuid, out var storage))
                storage.Stop();
        }
        #endregion

        /// <summary>
        /// Storage control command: start, stop or delete (stop and remove its settings) a storage.
        /// </summary>
        public void Execute(byte[] data)
        {
            try
            {
                // The command is disposed when the try block ends, and any exception from parsing
                // or running it is logged by the catch below.
                using var cmd = new TcIoTAlySPSlaveControl_Cmd(data);
                switch (cmd.CtrlMode)
                {
                    case ControlMode.start:
                        StartNewStorage(cmd.StorageGuid);
                        break;
                    case ControlMode.stop:
                        StopStorage(cmd.StorageGuid);
                        break;
                    // Deleting waits for the slave to shut down before the controller is removed
                    // and disposed, then removes the settings; the settings reference is taken
                    // before RemoveStorage so it is still at hand afterwards. An unknown guid does
                    // nothing.
                    case ControlMode.deleteSettings:
                        if (Storages.TryGetValue(cmd.StorageGuid, out var storage))
                        {
                            storage.StopAndWaitForShutdown(TimeSpan.FromMinutes(1));
                            var settings = storage.Settings;
                            RemoveStorage(cmd.StorageGuid);
                            settings._Remove();
                        }
                        break;
                    default:
                        ASP_Logging.LogStorageWarning($"Storage control command for [{cmd.StorageGuid}] with unknown mode {cmd.CtrlMode} ignored.");
                        break;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Storage control command: " + ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Active means known and in the online slave state; a known storage in any other state
        /// counts as inactive.
        /// </summary>
        public bool IsActive(Guid storageGuid) => Storages.TryGetValue(storageGuid, out var s) && s.SlaveState == SlaveStatus.online;

        public bool Contains(Guid storageGuid) => Storages.ContainsKey(storageGuid);

        /// <summary>
        /// Null when the storage is not online or has no cleanup channel; ProvideCleanupDescService
        /// skips such storages.
        /// </summary>
        public CleanupCommandChannel GetCleanupChannel(Guid storageGuid) =>
            IsActive(storageGuid) && Storages.TryGetValue(storageGuid, out var storage) ? storage.Cleanup : null;

        #region Storages
        private StorageSlave_Controller AddStorage(SlaveSettings_WithType settings)
        {
            Guid guid = settings.StorageInfos.StorageGUID;
            // Without a slave communication the storage is not added at all: no controller, no
            // store mapping and no event.
            SlaveComm_Server comm = InternalComm?.CreateSlaveCommunication(guid);
            if (comm == null)
            {
                ASP_Logging.LogStorageError($"Cannot add storage [{guid}]: no internal communication for it.", "");
                return null;
            }
            var storage = new StorageSlave_Controller(settings, ASPDefinitions.sServiceFolder, comm);
            // When another caller added the same guid first, the new controller is disposed and
            // the existing one is returned, so handlers are wired only once per guid.
            if (!Storages.TryAdd(guid, storage))
            {
                storage.Dispose();
                return Storages[guid];
            }
            // This runs only for a newly added guid.
            StoreMan.addStorageMapping(guid.ToString());

            storage.SlaveStateChanged += (s, e) => SlaveStateChanged?.Invoke(this, e);
            storage.DescUpdated += (s, e) => StorageUpdated?.Invoke(this, e);
            storage.SlaveOnlineChanged += (s, e) => SlaveOnlineChanged?.Invoke(this, e);

            StorageCommandChannel channel = storage.Commands;
            // The handlers capture guid, so each forwarded event knows its storage without a
            // lookup in the dictionary.
            channel.HistStreamDescUpdated += (s, e) => OnHistStreamDescUpdated(guid, e);
            channel.HistStreamDescRemoved += (s, e) => OnHistStreamDescRemoved(guid, e);
            channel.StreamDescReceived += (s, e) => OnStreamDescReceived(guid, e);
            channel.StreamSymbolInfoReceived += (s, e) => OnStreamSymbolInfoReceived(guid, e);
            channel.RecordDataChanged += (s, e) => NewRecordDataReceived?.Invoke(this, new NewRecordDataEventArgs(e.RecordList, e.UpdateType));
            channel.ActiveHistoricalStreamsChanged += (s, e) => NewActiveHistoricalStreamReceived?.Invoke(this, new NewHistStreamsEventArgs(e.ActivehistStreamsList));
            // The storage name is read from the captured settings each time a message arrives.
            channel.StorageMessageReceived += (s, e) => NewMessage?.Invoke(this, new StorageMessageEventArgs(e.Severity, e.Message, guid, settings.StorageInfos.StorageName, e.MsgID));
            // The statistics are read from the controller, not from the event arguments.
            channel.StatisticsUpdated += (s, e) => NewSlaveStatisticDesc?.Invoke(this, new StorageStatisticDescriptionEventArgs(storage.Statistics));

            CleanupComm_Server cleanupComm = InternalComm.CreateCleanupCommunication(guid);
            if (cleanupComm != null)
            {
                var cleanupChannel = new CleanupCommandChannel(cleanupComm);
                // Cleanup descriptions are passed on with the storage guid and cleanup key;
                // ProvideCleanupDescService sends them to the clients.
                cleanupChannel.DescReceived += (s, e) => CleanupDescReceived?.Invoke(this, new CleanupDescReceivedEventArgs(guid, e.CleanupKey, e.Desc));
                cleanupChannel.SlaveDescReceived += (s, e) => StorageUpdated?.Invoke(this, new UpdatedStorageEventArgs(storage.Desc));
                storage.Cleanup = cleanupChannel;
                // Connect is waited for synchronously, so AddStorage blocks until the cleanup
                // communication is connected. A failure surfaces as an AggregateException after
                // the controller is already in Storages.
                cleanupComm.Connect().Wait();
            }

            // NewStorage fires only after every handler is attached, so listeners receive the
            // storage's events from then on.
            NewStorage?.Invoke(this, new NewStorageEventArgs(storage.Desc));
            return storage;
        }

        private void RemoveStorage(Guid storageGuid)
        {
            if (!Storages.TryRemove(storageGuid, out var storage))
                return;
            // The HistStreamID values are collected before the controller is disposed and released
            // in one MultipleHistStreamDescReleased event instead of one event per stream.
            var released = storage.Commands.HistStreamDescs.Values
                .Select(d => (d.HistStreamID, storageGuid)).ToList();
            storage.Cleanup?.Dispose();
            storage.Dispose();
            if (released.Count > 0)
                MultipleHistStreamDescReleased?.Invoke(this, new MultipleStreamDescReleasedEventArgs(released));
            // StorageRemoved fires even when no stream was released.
            StorageRemoved?.Invoke(this, new StorageRemovedEventArgs(storage.Settings.StorageInfos));
        }

        private bool TryGetStorage(Guid storageGuid, out StorageSlave_Controller storage)
        {
            if (Storages.TryGetValue(storageGuid, out storage))
                return true;
            // Every routing method below goes through this, so an unknown storage guid is logged
            // as a warning and the command is dropped.
            ASP_Logging.LogStorageWarning($"Storage [{storageGuid}] does not exist.");
            return false;
        }
        #endregion

        #region Slave descriptions -> master ids
        private void OnHistStreamDescUpdated(Guid storageGuid, HistStreamDescUpdatedEventArgs e)
        {
            try
            {
                var desc = e.Desc;
                // The result of TryParse is ignored, so an unknown StreamType leaves streamType at
                // the default value of its enum.
                Enum.TryParse(desc.StreamType, out RecordingStreamType streamType);
                // The store gives the master id for this storage's stream id; when this fails, the
                // description is not published.
                if (!StoreMan.tryAddOrUpdateRecordingMapping(storageGuid, desc.Storage_HistStreamID, desc.StreamAlias, desc.StreamTopic,
                        desc.StreamSystemID, desc.Layout.ToString(), streamType, out long masterId, out _))
                    return;
                // The description is rewritten in place: HistStreamID becomes the master id while
                // Storage_HistStreamID keeps the slave's id. GetHistoricalStreamList lists only
                // descriptions whose HistStreamID is above 0.
                desc.HistStreamID = masterId;
                desc.Storage = storageGuid;
                if (desc.Records != null)
                {
                    foreach (var record in desc.Records)
                    {
                        // Example: a record with local id 7 keeps 7 in Storage_RecordID and gets
                        // the master id that the store returns for this storage and 7 as its
                        // RecordID.
                        record.Storage_RecordID = record.RecordID;
                        record.RecordID = StoreMan.addGetRecordMapping(storageGuid.ToString(), record.Storage_RecordID);
                    }
                }
                NewHistStreamDesc?.Invoke(this, new NewHistStreamDescriptionEventArgs(desc, masterId, storageGuid));
            }
            catch (Exception ex)
            {
                // A failure during mapping is logged for this storage, and the event is not
                // raised.
                ASP_Logging.LogStorageSpecificWarning("Historical stream description: " + ex.Message, storageGuid);
            }
        }

        private void OnHistStreamDescRemoved(Guid storageGuid, HistStreamDescRemovedEventArgs e)
        {
            // Without a master mapping nothing is raised.
            if (!StoreMan.tryGetRecordingID_Master(storageGuid.ToString(), e.StreamId, out long masterId))
                return;
            HistStreamDescReleased?.Invoke(this, new HistStreamDescReleasedEventArgs(masterId, storageGuid));
            // The mapping is deleted only when the stream was removed for deletion; otherwise it
            // stays in the store.
            if (e.WasToBeDeleted)
                StoreMan.DeleteRecordingMapping(masterId);
        }

        private void OnStreamDescReceived(Guid storageGuid, InternalCommunication.EvtArgs.StreamDescEventArgs e)
        {
            if (!StoreMan.tryGetRecordingID_Master(storageGuid.ToString(), e.StreamID, out long masterId))
                return;
            // A null device description means the storage released the stream's description, which
            // is raised as StreamDescReleased; symbol info below follows the same pattern.
            if (e.DeviceDesc != null)
                NewStreamDesc?.Invoke(this, new NewStreamDescriptionEventArgs(masterId, storageGuid, e.DeviceDesc));
            else
                StreamDescReleased?.Invoke(this, new StreamDescReleasedEventArgs(masterId, storageGuid));
        }

        private void OnStreamSymbolInfoReceived(Guid storageGuid, InternalCommunication.EvtArgs.StreamSymbolInfoEventArgs e)
        {
            if (!StoreMan.tryGetRecordingID_Master(storageGuid.ToString(), e.StreamID, out long masterId))
                return;
            if (e.SymbolInfo != null)
                NewStreamSymInfo?.Invoke(this, new NewStreamSymbolInfoEventArgs(masterId, storageGuid, e.SymbolInfo));
            else
                StreamSymInfoReleased?.Invoke(this, new StreamSymInfoReleasedEventArgs(masterId, storageGuid));
        }
        #endregion

        #region Id mapping
        /// <summary>
        /// With StoreMan null before Init the mapping is null, which TryResolve treats as not
        /// found.
        /// </summary>
        public bool TryResolveRecordingID(long recordingID_Master, out Guid storageGuid, out long recordingID_Storage) =>
            TryResolve(StoreMan?.getRecordingID_Storage(recordingID_Master), out storageGuid, out recordingID_Storage);

        public bool TryResolveRecordID(long recordID_Master, out Guid storageGuid, out long recordID_Storage) =>
            TryResolve(StoreMan?.getRecordID_Storage(recordID_Master), out storageGuid, out recordID_Storage);

        private static bool TryResolve(StorageGUID_ID mapping, out Guid storageGuid, out long id_Storage)
        {
            // Ids of 0 or less count as not found, and the out values are then Guid.Empty and -1.
            // Example: mapping (G, 12) gives true, G and 12, while mapping (G, 0) gives false,
            // Empty and -1.
            bool found = mapping != null && mapping.ID > 0;
            storageGuid = found ? mapping.StorageGuid : Guid.Empty;
            id_Storage = found ? mapping.ID : -1;
            return found;
        }

        public bool TryResolveRecordingID_Master(Guid storageGuid, long recordingID_Storage, out long recordingID_Master)
        {
            // Set before the call, so the value is -1 when StoreMan is null and the call is
            // skipped.
            recordingID_Master = -1;
            return StoreMan != null && StoreMan.tryGetRecordingID_Master(storageGuid.ToString(), recordingID_Storage, out recordingID_Master);
        }

        public bool TryResolveRecordID_Master(Guid storageGuid, long recordID_Storage, out long recordID_Master)
        {
            // A store result of 0 or less counts as not found.
            recordID_Master = StoreMan?.getRecordID_Master(storageGuid.ToString(), recordID_Storage) ?? -1;
            return recordID_Master > 0;
        }

        /// <summary>The storage whose cleanup process knows the cleanup key.</summary>
        public bool TryResolveCleanupStorage(Guid cleanupKey, out Guid storageGuid)
        {
            // Linear over all storages; the first storage whose cleanup channel knows the key
            // wins.
            foreach (var storage in Storages)
            {
                if (storage.Value.Cleanup?.TryGetDesc(cleanupKey, out _) == true)
                {
                    storageGuid = storage.Key;
                    return true;
                }
            }
            storageGuid = Guid.Empty;
            return false;
        }
        #endregion

        #region Historical streams (descriptions)
        /// <summary>The descriptions of all stored streams, with master ids.</summary>
        public IEnumerable<TcIoTAlySPHistoricalStream_Desc> GetHistoricalStreamList() =>
            Storages.Values.SelectMany(s => s.Commands.HistStreamDescs.Values).Where(d => d.HistStreamID > 0).ToList();

        /// <summary>
        /// Returns the first match only: when several storages or systems hold the same topic and
        /// layout, the one enumerated first wins.
        /// </summary>
        public TcIoTAlySPHistoricalStream_Desc GetHistoricalStreamDesc(string topic, Guid layout) =>
            GetHistoricalStreamList().FirstOrDefault(d => d.StreamTopic == topic && d.Layout == layout);

        private bool TryGetHistStreamDesc(long histStreamID_Master, out StorageSlave_Controller storage, out TcIoTAlySPHistoricalStream_Desc desc)
        {
            desc = null;
            storage = null;
            // The master id must resolve and its storage must be known; the description is then
            // looked up by the storage-local id.
            if (!TryResolveRecordingID(histStreamID_Master, out Guid storageGuid, out long storageId) || !TryGetStorage(storageGuid, out storage))
                return false;
            return storage.Commands.HistStreamDescs.TryGetValue(storageId, out desc);
        }

        public HistoricalRecordingInfo GetHistoricalRecording(string topic, Guid layout, string systemID, string alias)
        {
            // An empty systemID or alias matches any value, so topic and layout alone select the
            // first stream.
            var desc = GetHistoricalStreamList().FirstOrDefault(d => d.StreamTopic == topic && d.Layout == layout
                && (string.IsNullOrEmpty(systemID) || d.StreamSystemID == systemID) && (string.IsNullOrEmpty(alias) || d.StreamAlias == alias));
            return desc == null ? null : ToRecordingInfo(desc);
        }

        /// <summary>The stored streams of a topic, of all systems and layouts (the rule engine's historical inputs).</summary>
        public List<HistoricalRecordingInfo> GetHistoricalRecordingsByTopic(string topic) =>
            GetHistoricalStreamList().Where(d => d.StreamTopic == topic).Select(ToRecordingInfo).ToList();

        private static HistoricalRecordingInfo ToRecordingInfo(TcIoTAlySPHistoricalStream_Desc desc)
        {
            Enum.TryParse(desc.StreamType, out RecordingStreamType streamType);
            return new HistoricalRecordingInfo(desc.StreamTopic, desc.Layout.ToString(), desc.StreamSystemID, desc.StreamAlias, streamType, desc.HistStreamID);
        }

        /// <summary>The records of a stream (master historical stream id), with master record ids.</summary>
        public IEnumerable<RecordTimestamps> GetRecords(long histStreamID_Master)
        {
            // Returns a copy of the record list, or an empty list rather than null when the stream
            // or its records are unknown.
            return TryGetHistStreamDesc(histStreamID_Master, out _, out var desc) && desc.Records != null
                ? desc.Records.ToList() : new List<RecordTimestamps>();
        }

        public long GetRecordCylceTime(long historicalRecordingID_Master)
        {
            // 0 when the stream is unknown.
            return TryGetHistStreamDesc(historicalRecordingID_Master, out _, out var desc) ? desc.CycleTime : 0;
        }

        public void HistStreamDesc_Reload(string alias, string topic, string sysID, string layout, Guid storeageGuid = default)
        {
            // Filters left empty or default match everything. Each match is reloaded by its own
            // command to its storage, one command per stream.
            foreach (var desc in GetHistoricalStreamList().Where(d => (storeageGuid == Guid.Empty || d.Storage == storeageGuid)
                && (string.IsNullOrEmpty(alias) || d.StreamAlias == alias) && (string.IsNullOrEmpty(topic) || d.StreamTopic == topic)
                && (string.IsNullOrEmpty(sysID) || d.StreamSystemID == sysID) && (string.IsNullOrEmpty(layout) || d.Layout.ToString() == layout)))
            {
                HistStreamDesc_ReloadByHistStreamID(desc.HistStreamID);
            }
        }

        public void HistStreamDesc_ReloadAll()
        {
            foreach (var storage in Storages.Values)
                storage.Commands.SendReloadHistStreamDesc(-1);
        }

        public void HistStreamDesc_ReloadByHistStreamID(long histStreamID)
        {
            if (TryResolveRecordingID(histStreamID, out Guid storageGuid, out long storageId) && TryGetStorage(storageGuid, out var storage))
                storage.Commands.SendReloadHistStreamDesc(storageId);
        }

        public void DeleteHistoricalRecording(string topic, Guid layout, string systemID, string alias, Guid storageGuid = default, long recordingID = -1)
        {
            // A positive recordingID selects by master id and ignores the other filters; otherwise
            // topic and layout must match, and the remaining filters match anything when empty.
            var descs = recordingID > 0
                ? GetHistoricalStreamList().Where(d => d.HistStreamID == recordingID)
                : GetHistoricalStreamList().Where(d => d.StreamTopic == topic && d.Layout == layout
                    && (string.IsNullOrEmpty(systemID) || d.StreamSystemID == systemID) && (string.IsNullOrEmpty(alias) || d.StreamAlias == alias)
                    && (storageGuid == Guid.Empty || d.Storage == storageGuid));
            foreach (var desc in descs.ToList())
            {
                // The delete goes to the owning storage with the storage-local
                // Storage_HistStreamID, not the master id.
                if (TryGetStorage(desc.Storage, out var storage))
                    storage.Commands.SendDeleteHistoricalStream(desc.Storage_HistStreamID);
            }
        }

        public void DeleteRecords(List<long> recordIDs_Master)
        {
            // Example: master ids [5, 9, 11] resolving to (A,3), (B,4) and (A,8) give one command
            // to A with [3, 8] and one to B with [4]. Ids that do not resolve are dropped.
            foreach (var group in recordIDs_Master
                .Select(id => TryResolveRecordID(id, out Guid g, out long sid) ? (g, sid) : (Guid.Empty, -1L))
                .Where(x => x.Item1 != Guid.Empty).GroupBy(x => x.Item1))
            {
                if (TryGetStorage(group.Key, out var storage))
                    storage.Commands.SendDeleteRecords(group.Select(x => x.Item2).ToList());
            }
        }

        public void SetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            // Sent unchanged to every storage.
            foreach (var storage in Storages.Values)
                storage.Commands.SendSetHistoricalProperties(cmd);
        }
        #endregion

        #region Recordings
        public void StartRecordData(Guid recordDataGuid, ASPMqttConnectionSettings connSettings, Guid storageGuid, string topic, Guid recorder, string recorderAlias, string recordName, string alias, SymbolMode symMode, List<HistoricalSymbol> symbols, Guid symLayout, CleanupMode ringBfrMode, int ringBfrParam, int duration, TimeMode durationMode, Guid pipelineGuid, Guid brokerGuid, bool autostart, Guid sourceSysID, string sourceSysIDAlias, TcIoTAlySPRecordSourceMetadata sourceMetadata = null)
        {
            if (!TryGetStorage(storageGuid, out var storage))
                return;
            // autostart selects RecordMode.AutoStart, otherwise RecordMode.Start.
            var cmd = new TcIoTAlySPRecordData_Cmd
            {
                Recording = autostart ? RecordMode.AutoStart : RecordMode.Start,
                Storage = storageGuid, Topic = topic, Recorder = recorder, RecorderAlias = recorderAlias, RecordName = recordName, Alias = alias,
                Mode = symMode, Symbols = symbols, SymbolLayout = symLayout, RingBuffer = ringBfrMode, RingBufferParameter = ringBfrParam,
                Duration = duration, DurationMode = durationMode, Pipeline = pipelineGuid, SubBroker = brokerGuid, RecordDataKey = recordDataGuid,
                SourceSystemID = sourceSysID, SourceSystemIDAlias = sourceSysIDAlias,
            };
            // Without connection settings, null is passed on as the settings string.
            string commSettings = null;
            connSettings?.Write(out commSettings);
            storage.Commands.SendStartRecordData(cmd, commSettings, recordDataGuid, sourceMetadata);
        }

        public void StopRecordData(Guid recordDataGuid, Guid storageGuid, string topic, Guid recorder, Guid symbolLayout, string alias, bool autostart, string recordName = "")
        {
            if (!TryGetStorage(storageGuid, out var storage))
                return;
            var cmd = new TcIoTAlySPRecordData_Cmd
            {
                Recording = RecordMode.Stop, Storage = storageGuid, Topic = topic, Recorder = recorder, SymbolLayout = symbolLayout,
                Alias = alias, RecordName = recordName, RecordDataKey = recordDataGuid,
            };
            storage.Commands.SendStopRecordData(cmd, recordDataGuid);
        }

        public void UpdateRecordData(Guid recordDataGuid, Guid storageGuid, string topic, Guid recorder, Guid symbolLayout, string alias, CleanupMode ringBufferMode, int ringBufferParameter, string recordName = "")
        {
            if (!TryGetStorage(storageGuid, out var storage))
                return;
            // No RecordMode is set, so Recording keeps the default value of its type.
            var cmd = new TcIoTAlySPRecordData_Cmd
            {
                Storage = storageGuid, Topic = topic, Recorder = recorder, SymbolLayout = symbolLayout, Alias = alias,
                RingBuffer = ringBufferMode, RingBufferParameter = ringBufferParameter, RecordName = recordName, RecordDataKey = recordDataGuid,
            };
            storage.Commands.SendUpdateRecordData(cmd, recordDataGuid);
        }

        public void CancelAllRecordData()
        {
            foreach (var storage in Storages.Values)
                storage.Commands.SendCancelAllRecordData();
        }

        /// <summary>
        /// Storages that have no statistics yet add nothing to the result.
        /// </summary>
        public IEnumerable<RecordingStatisticInfo> GetRecordDataStats() =>
            Storages.Values.SelectMany(s => s.Commands.SlvStatisticInfo?.Recordings ?? new List<RecordingStatisticInfo>()).ToList();

        public IEnumerable<HistoricalStreamStatisticInfo> GetActiveHistStreamStats() =>
            Storages.Values.SelectMany(s => s.Commands.SlvStatisticInfo?.HistoricalStreams ?? new List<HistoricalStreamStatisticInfo>()).ToList();

        /// <summary>
        /// One statistics entry per controller, whether online or not.
        /// </summary>
        public List<AlySPStorageSlaveStatisticInfo> GetSlaveStats() => Storages.Values.Select(s => s.Statistics).ToList();
        #endregion

        #region Historical streams (replay)
        public Guid Run_HistoricalStream_byRecord(Guid historyMainGuid, long recordID, string topic, ASPMqttConnectionSettings connSettings, Guid layout, string streamSystemID, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, bool pauseMode)
        {
            // Returns Guid.Empty when the master record id does not resolve to a known storage.
            // Otherwise the input carries the storage-local record id with -1 as the recording id,
            // and the storage guid is returned.
            if (!TryResolveRecordID(recordID, out Guid storageGuid, out long recordID_Storage) || !TryGetStorage(storageGuid, out var storage))
                return Guid.Empty;
            storage.Commands.SendStartHistoricalData(new GetHistoricalStreamInput(recordID_Storage, -1, resultTopic, connSettings, startTimestamp, endTimestamp,
                streamSystemID, topic, layout, mode, maxSampleCount, userSampleTime, pauseMode, symbols), historyMainGuid);
            return storageGuid;
        }

        public Guid Run_HistoricalStream_byRecording(Guid historyMainGuid, long recordingID, ASPMqttConnectionSettings connSettings, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, bool pauseMode)
        {
            if (!TryGetHistStreamDesc(recordingID, out var storage, out var desc))
                return Guid.Empty;
            // Here the storage-local stream id is passed and the record id is -1, the reverse of
            // the by-record case.
            storage.Commands.SendStartHistoricalData(new GetHistoricalStreamInput(-1, desc.Storage_HistStreamID, resultTopic, connSettings, startTimestamp, endTimestamp,
                desc.StreamSystemID, desc.StreamTopic, desc.Layout, mode, maxSampleCount, userSampleTime, pauseMode, symbols), historyMainGuid);
            return storage.IdentificatorGuid;
        }

        public (Guid GlobalHistoricalStream, long FileCount) GetRecordingInfo_DB(Guid historyMainGuid, long recordingID, ASPMqttConnectionSettings connSettings, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, bool pauseMode)
        {
            if (!TryGetHistStreamDesc(recordingID, out _, out var desc))
                return (Guid.Empty, 0);
            // Nothing is sent: this counts the records that overlap the window, where a bound of 0
            // or less is open. Example: records [0,10], [10,20] and [30,40] with start 15 and end
            // 25 give a count of 1, only [10,20].
            long fileCount = desc.Records?.Count(r => (endTimestamp <= 0 || r.StartTimestamp <= endTimestamp) && (startTimestamp <= 0 || r.EndTimestamp >= startTimestamp)) ?? 0;
            return (historyMainGuid, fileCount);
        }

        public string GetPayload_HistoricalRun(Guid globalHistStreamGuid, string topic, Guid layout, string streamSystemID, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long recordID, long recordingID, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, ASPMqttConnectionSettings connSettings, bool pauseMode)
        {
            // Master ids are replaced by storage-local ones where they resolve; ids that do not
            // resolve are passed on unchanged.
            if (recordID > 0 && TryResolveRecordID(recordID, out _, out long recordID_Storage))
                recordID = recordID_Storage;
            if (recordingID > 0 && TryResolveRecordingID(recordingID, out _, out long recordingID_Storage))
                recordingID = recordingID_Storage;
            // Only builds the payload, and nothing is sent to a storage here.
            return InternalComm.CreateStartHistoricalDataPayload(new GetHistoricalStreamInput(recordID, recordingID, resultTopic, connSettings, startTimestamp, endTimestamp,
                streamSystemID, topic, layout, mode, maxSampleCount, userSampleTime, pauseMode, symbols), globalHistStreamGuid);
        }

        /// <summary>
        /// Each per-topic control goes only to the named storage and is dropped with a warning when
        /// that storage is unknown.
        /// </summary>
        public void HistoricalStream_Stop(Guid storageGuid, string topic) { if (TryGetStorage(storageGuid, out var s)) s.Commands.SendStopHistoricalStream(topic); }

        public void HistoricalStream_Cancel(Guid storageGuid, string topic) { if (TryGetStorage(storageGuid, out var s)) s.Commands.SendCancelHistoricalStream(topic); }

        public void HistoricalStream_CancelAll()
        {
            foreach (var storage in Storages.Values)
                storage.Commands.SendCancelAllHistoricalStream();
        }

        public void HistoricalStream_CancelAll_Storage(Guid storageGuid) { if (TryGetStorage(storageGuid, out var s)) s.Commands.SendCancelAllHistoricalStream(); }

        public void HistoricalStream_Pause(Guid storageGuid, string topic) { if (TryGetStorage(storageGuid, out var s)) s.Commands.SendPauseHistoricalStream(topic); }

        public void HistoricalStream_Continue(Guid storageGuid, string topic) { if (TryGetStorage(storageGuid, out var s)) s.Commands.SendContinueHistoricalStream(topic); }

        public void HistoricalStream_Restart(Guid storageGuid, string topic, long restartTms, long userSmplTi) { if (TryGetStorage(storageGuid, out var s)) s.Commands.SendRestartHistoricalStream(topic, restartTms, userSmplTi); }

        /// <summary>Sent to the storage that runs the stream of the global stream guid.</summary>
        public void HistoricalStream_Update(Guid globalActiveHistStreamGuid, string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms)
        {
            // Every storage whose active streams include the global guid receives the change
            // command for the topic.
            foreach (var storage in Storages.Values.Where(s => s.Commands.ActiveHistoricalStreams.Any(h => h.GlobalHistoricalStreamGuid == globalActiveHistStreamGuid)))
                storage.Commands.SendChangeHistoricalData(topic, maxSmplCnt, maxPkgSize_kb, sendDur_ms);
        }
        #endregion

        #region Target info (system guid history)
        public List<TargetInfo_DB> GetTargetInfoHistory(string systemGuid) => StoreMan.GetTargetInfoHistory(systemGuid);

        /// <summary>The most recent entry of a system cannot be deleted.</summary>
        public List<long> GetProtectedTargetInfoEntryIDs(string systemGuid, List<long> entryIDs)
        {
            // Example: with current entry 42, ids [40, 42] give [42], and when 42 is not among the
            // ids the list is empty.
            var current = StoreMan.GetCurrentTargetInfo(systemGuid);
            return current != null && entryIDs.Contains(current.ID) ? new List<long> { current.ID } : new List<long>();
        }

        /// <summary>
        /// Deletes the given ids except the current entry and passes on the store's return value.
        /// </summary>
        public int DeleteTargetInfoEntries(string systemGuid, List<long> entryIDs) =>
            StoreMan.DeleteTargetInfoEntries(entryIDs.Except(GetProtectedTargetInfoEntryIDs(systemGuid, entryIDs)).ToList());
        #endregion

        #region Internal communication
        public Task<bool> ReconnectInternalComm(CancellationToken ct) => InternalComm.Reconnect(ct);

        /// <summary>
        /// Storages are reconnected one after another, each awaited in turn, and their bool results
        /// are discarded.
        /// </summary>
        public async Task ReconnectAllInternalCommSlaves(CancellationToken ct)
        {
            foreach (Guid guid in Storages.Keys)
                await ReconnectInternalCommSlave(guid, ct);
        }

        /// <summary>
        /// An unknown storage yields a completed false task after the warning from TryGetStorage.
        /// </summary>
        public Task<bool> ReconnectInternalCommSlave(Guid storageGuid, CancellationToken ct) =>
            TryGetStorage(storageGuid, out var storage) ? storage.ReconnectInternalComm(ct) : Task.FromResult(false);
        #endregion
    }
}
