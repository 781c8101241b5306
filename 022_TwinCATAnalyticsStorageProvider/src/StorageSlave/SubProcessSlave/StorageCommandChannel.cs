/*
 * Sits between a slave communication server (Comm) and its consumers. Outgoing commands go to Comm
 * when it is present. Incoming Comm events update local caches of recordings, active historical
 * streams, historical stream descriptions and statistics, and are then raised again as this
 * class's own events. Each cache has its own lock, getters return copies, and events are raised
 * only after the lock is released, so handlers can read the cache again. The constructor
 * subscribes to Comm; Dispose unsubscribes and disposes the cached entries and locks, so it must
 * be the last call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave
{
    public class StorageCommandChannel : BaseCommandChannel<SlaveComm_Server>
    {
        /// <summary>
        /// Thread-safe dictionary of historical stream descriptions
        /// </summary>
        private readonly ReaderWriterLockSlim _histStreamLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Keyed by the stream ID the caller passes to UpdateHistStreamDesc or
        /// RemoveHistStreamDesc. Each HistStreamTemp wraps one description plus a ToBeDeleted flag.
        /// Although the dictionary is concurrent, updates and removals take _histStreamLock for
        /// writing so that dispose-then-replace or dispose-then-remove happens as one step while
        /// the HistStreamDescs getter holds the read lock.
        /// </summary>
        private readonly ConcurrentDictionary<long, HistStreamTemp> _histStreamDescs = new ConcurrentDictionary<long, HistStreamTemp>();

        /// <summary>
        /// Thread-safe access to active historical streams
        /// </summary>
        private readonly ReaderWriterLockSlim _activeHistStreamsLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Replaced wholesale by OnReceivedActiveHistoricalStream and ClearActiveHistoricalStreams
        /// rather than changed in place; readers only ever get copies made under the read lock.
        /// </summary>
        private List<HistoricalStream> _activeHistStreams = new List<HistoricalStream>();

        /// <summary>
        /// Thread-safe access to current recordings
        /// </summary>
        private readonly ReaderWriterLockSlim _recordingsLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Holds the last list received from Comm, plus any entries appended locally by
        /// SendStartRecordData since then.
        /// </summary>
        private List<TcIoTAlySPRecordData_Desc.Record> _currentRecordings = new List<TcIoTAlySPRecordData_Desc.Record>();

        /// <summary>
        /// Never null: set here in the constructor and, on every statistics event, replaced either
        /// by the received object or by a fresh one.
        /// </summary>
        private SlaveStatisticInfo _slvStatisticInfo;
        private readonly object _statsLock = new object();
        public StorageCommandChannel(SlaveComm_Server comm) : base(comm)
        {       
            // Creates a statistics object up front so SlvStatisticInfo has something to return
            // before the first statistics event arrives.
            _slvStatisticInfo = new SlaveStatisticInfo(Comm?.StorageGuid ?? Guid.Empty, false);

            // With a null Comm nothing is subscribed, so the caches change only through the public
            // methods of this class.
            if (Comm != null)
            {
                Comm.ReceivedHistStreamDesc += OnReceivedHistStreamDesc;
                Comm.ReceivedActiveHistoricalStream += OnReceivedActiveHistoricalStream;
                Comm.ReceivedactiveRecordings += OnReceivedActiveRecordings;
                Comm.ReceivedStreamDesc += OnReceivedStreamDesc;
                Comm.ReceivedStreamSymbolInfo += OnReceivedStreamSymbolInfo;
                Comm.ReceivedStorageMessage += OnReceivedStorageMessage;
                Comm.ReceivedStorageStatistics += OnReceivedStorageStatistics;
            }
        }

        #region Public methods

        /// <summary>
        /// Appends a local record before sending, so listeners see the new recording at once
        /// instead of waiting for the next recording list from Comm.
        /// </summary>
        public void SendStartRecordData(TcIoTAlySPRecordData_Cmd cmd, string commSettings, Guid recordDataGuid, TcIoTAlySPRecordSourceMetadata sourceMetadata = null)
        {
            var copyList = new List<TcIoTAlySPRecordData_Desc.Record>();
            //locally update recording list for quick feedback
            _recordingsLock.EnterWriteLock();
            try
            {
                _currentRecordings.Add(new TcIoTAlySPRecordData_Desc.Record(0, cmd, recordDataGuid));
                copyList = _currentRecordings.ToList();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageSpecificWarning($"Error Adding started Record '{recordDataGuid}' : {ex.Message}", Comm?.StorageGuid ?? Guid.Empty);
            }
            finally
            {
                _recordingsLock.ExitWriteLock();
            }
            // Raised after the write lock is released, because ReaderWriterLockSlim is not
            // recursive here and a handler that read CurrentRecordings while the lock was held
            // would fail.
            RecordDataChanged?.Invoke(this, new ActiveRecordingsEventArgs(copyList));
            // The locally added entry (first argument 0) stays until the next active recordings
            // list from Comm replaces the whole list.
            Comm?.SendStartRecordData(cmd, commSettings, recordDataGuid, sourceMetadata);
        }

        public void SendStopRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            // Unlike start, the local list is not touched; the stopped record disappears only when
            // Comm reports a new recordings list.
            Comm?.SendStopRecordData(cmd, recordDataGuid);
        }

        public void SendUpdateRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            Comm?.SendUpdateRecordData(cmd, recordDataGuid);
        }
        public void SendCancelAllRecordData()
        {
            Comm?.SendCancelAllRecordData();
        }
        /// <summary>
        /// This forwarder and the historical-stream forwarders below change no local state;
        /// ActiveHistoricalStreams changes only when Comm reports a new list.
        /// </summary>
        public void SendStartHistoricalData(GetHistoricalStreamInput getHistoricalStreamInput, Guid globalActiveHistStreamGuid)
        {
            Comm?.SendStartHistoricalData(getHistoricalStreamInput, globalActiveHistStreamGuid);
        }

        /// <summary>
        /// Historical stream control commands identify the stream by its result topic, not by a
        /// numeric ID.
        /// </summary>
        public void SendStopHistoricalStream(string resultTopic)
        {
            Comm?.SendStopHistoricalStream(resultTopic);
        }

        public void SendCancelHistoricalStream(string resultTopic)
        {
            Comm?.SendCancelHistoricalStream(resultTopic);
        }

        public void SendCancelAllHistoricalStream()
        {
            Comm?.SendCancelAllHistoricalStream();
        }

        public void SendPauseHistoricalStream(string resultTopic)
        {
            Comm?.SendPauseHistoricalStream(resultTopic);
        }

        public void SendContinueHistoricalStream(string resultTopic)
        {
            Comm?.SendContinueHistoricalStream(resultTopic);
        }
        public void SendRestartHistoricalStream(string resultTopic, long restartTimeStamp, long userSampleTime)
        {
            Comm?.SendRestartHistoricalStream(resultTopic, restartTimeStamp, userSampleTime);

        }
        public void SendChangeHistoricalData(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms)
        {
            Comm?.SendChangeHistoricalData(topic, maxSmplCnt, maxPkgSize_kb, sendDur_ms);

        }

        public void SendDeleteRecords(List<long> recordIDs)
        {
            Comm?.SendDeleteRecords(recordIDs);
        }

        /// <summary>
        /// Marks the cached description before sending so that a later RemoveHistStreamDesc can
        /// report the removal as expected. An ID that is not cached is only forwarded. The flag is
        /// set without taking _histStreamLock.
        /// </summary>
        public void SendDeleteHistoricalStream(long historicalRecordingID_Storage)
        {
            // locally mark historical description for deletion
            if (_histStreamDescs.TryGetValue(historicalRecordingID_Storage, out var item))
            {
                item.ToBeDeleted = true;
            }

            Comm?.SendDeleteHistoricalStream(historicalRecordingID_Storage);
        }
        public void SendReloadHistStreamDesc(long historicalRecordingID_Storage)
        {       
            Comm?.SendReloadHistStreamDesc(historicalRecordingID_Storage);
        }
        public void SendSetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            Comm?.SendSetHistoricalProperties(cmd);
        }
        #endregion

        #region receive StreamDesc

        public event EventHandler<StreamDescEventArgs> StreamDescReceived;
        public event EventHandler<StreamSymbolInfoEventArgs> StreamSymbolInfoReceived;
        public event EventHandler<StorageMessageEventArgs> StorageMessageReceived;

        /// <summary>
        /// Receive StreamDesc event from Slave Communication
        /// </summary>
        private void OnReceivedStreamDesc(object sender, StreamDescEventArgs e)
        {            
            // Passes Comm's sender through unchanged; the same holds for the two handlers below.
            StreamDescReceived?.Invoke(sender, e);
        }

        private void OnReceivedStreamSymbolInfo(object sender, StreamSymbolInfoEventArgs e)
        {            
            StreamSymbolInfoReceived?.Invoke(sender, e);
        }

        private void OnReceivedStorageMessage(object sender, StorageMessageEventArgs e)
        {            
            StorageMessageReceived?.Invoke(sender, e);
        }

        #endregion

        #region receive Recordings
        /// <summary>
        /// Raised when recordings are changed
        /// </summary>
        public event EventHandler<ActiveRecordingsEventArgs> RecordDataChanged;

        /// <summary>
        /// Gets a copy of current recordings
        /// </summary>
        public List<TcIoTAlySPRecordData_Desc.Record> CurrentRecordings
        {
            get
            {
                _recordingsLock.EnterReadLock();
                try
                {
                    // Returns a copy so the caller can enumerate it while SendStartRecordData
                    // appends or a received list replaces the cache.
                    return _currentRecordings.ToList();
                }
                finally
                {
                    _recordingsLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Clears current recordings list
        /// </summary>
        public void ClearRecordings()
        {
            // Swaps in a new list only when the cache holds something, so the event below fires
            // only on a real change and repeated clears stay silent.
            _recordingsLock.EnterWriteLock();
            bool hasRecordings;
            try
            {
                hasRecordings = _currentRecordings.Count > 0;
                if (hasRecordings)
                {
                    _currentRecordings = new List<TcIoTAlySPRecordData_Desc.Record>();
                }
            }
            finally
            {
                _recordingsLock.ExitWriteLock();
            }
            if (hasRecordings)
            {
                // Raised outside the lock with an empty list, for the same reason as in
                // SendStartRecordData.
                RecordDataChanged?.Invoke(this,
                    new ActiveRecordingsEventArgs(new List<TcIoTAlySPRecordData_Desc.Record>()));
            }
        }

        /// <summary>
        /// Receive ActiveRecordings event from Slave communication 
        /// </summary>
        private void OnReceivedActiveRecordings(object sender, ActiveRecordingsEventArgs e)
        {
            List<TcIoTAlySPRecordData_Desc.Record> copy = new List<TcIoTAlySPRecordData_Desc.Record>();
            _recordingsLock.EnterWriteLock();
            try
            {
                // The received list replaces the cache entirely, including any placeholder entries
                // added by SendStartRecordData.
                _currentRecordings = e.RecordList;
                copy = _currentRecordings.ToList();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageSpecificWarning("Error Parsing active Recordings: " + ex.Message, Comm?.StorageGuid ?? Guid.Empty);
            }
            finally
            {
                _recordingsLock.ExitWriteLock();
            }
            // Forwards the update type from Comm; the event carries the copy, so handlers cannot
            // change the cache through it.
            RecordDataChanged?.Invoke(sender, new ActiveRecordingsEventArgs(copy, e.UpdateType));
        }
        #endregion
        
        #region Statistics methods

        public event EventHandler StatisticsUpdated;
        /// <summary>
        /// Gets the current statistics
        /// </summary>
        public SlaveStatisticInfo SlvStatisticInfo
        {
            get
            {
                lock (_statsLock)
                {
                    // The lock only protects swapping the reference; the caller gets the shared
                    // object itself, not a copy.
                    return _slvStatisticInfo;
                }
            }
        }

        /// <summary>
        /// Receive StorageStatistics event from Slave Communication
        /// </summary>
        private void OnReceivedStorageStatistics(object sender, StorageStatisticsEventArgs e)
        {
            // An empty statistics event resets the cache to a fresh statistics object instead of
            // storing null, and StatisticsUpdated is raised in both cases.
            var newStats = e.IsEmpty ? null : e.SlaveStat;
            lock (_statsLock)
            {
                _slvStatisticInfo = newStats ?? new SlaveStatisticInfo(Comm?.StorageGuid ?? Guid.Empty, false);
            }
            StatisticsUpdated?.Invoke(sender, EventArgs.Empty);
        }


        #endregion
        #region receive HistStreamDesc

        /// <summary>
        /// Raised when a historical stream description is updated
        /// </summary>

        public event EventHandler<HistStreamDescUpdatedEventArgs> HistStreamDescUpdated;
        /// <summary>
        /// Raised when a historical stream description is removed
        /// </summary>
        public event EventHandler<HistStreamDescRemovedEventArgs> HistStreamDescRemoved;
        /// <summary>
        /// Gets a copy of current historical stream descriptions
        /// </summary>
        public Dictionary<long, TcIoTAlySPHistoricalStream_Desc> HistStreamDescs
        {
            get
            {  
                _histStreamLock.EnterReadLock();
                try
                {
                    // The result is keyed by each description's Storage_HistStreamID, not by the
                    // cache key. ToDictionary throws if two cached descriptions share the same
                    // Storage_HistStreamID.
                    return _histStreamDescs.Select(s => s.Value.Description).ToDictionary(s => s.Storage_HistStreamID);
                }
                finally
                {
                    _histStreamLock.ExitReadLock();
                }
            }
        }
        /// <summary>
        /// Updates a historical stream description
        /// </summary>
        public void UpdateHistStreamDesc(long streamId, TcIoTAlySPHistoricalStream_Desc desc)
        {         
            _histStreamLock.EnterWriteLock();
            try
            {
                // An existing entry is disposed and replaced by a new wrapper built only from
                // desc, so nothing from the old wrapper is carried over.
                _histStreamDescs.AddOrUpdate(streamId,
                    new HistStreamTemp(desc),
                    (key, oldVal) =>
                    {
                        oldVal.Dispose();
                        return new HistStreamTemp(desc);
                    });
            }
            finally
            {
                _histStreamLock.ExitWriteLock();
            }
            // Raised after the write lock is released, so handlers may read HistStreamDescs.
            HistStreamDescUpdated?.Invoke(this,
                new HistStreamDescUpdatedEventArgs(streamId, desc));
        }
        /// <summary>
        /// Removes a historical stream description
        /// </summary>
        public bool RemoveHistStreamDesc(long streamId)
        {
            // Returns true only if the entry existed and had been marked by
            // SendDeleteHistoricalStream; a missing ID gives false.
            bool previouslyMarkedForDeletion = false;
            _histStreamLock.EnterWriteLock();
            try
            {
                if (_histStreamDescs.TryGetValue(streamId, out var tempDesc))
                {
                    previouslyMarkedForDeletion = tempDesc.ToBeDeleted;
                }          
                // tempDesc is null when the ID was not cached. Disposing and removing under one
                // write lock means the getter never sees a disposed entry.
                tempDesc?.Dispose();
                _histStreamDescs.TryRemove(streamId, out tempDesc);
            }
            finally
            {
                _histStreamLock.ExitWriteLock();
            }
            // Raised even when nothing was removed, for example when Comm reports the deletion of
            // a stream that was never cached.
            HistStreamDescRemoved?.Invoke(this,
                new HistStreamDescRemovedEventArgs(streamId, previouslyMarkedForDeletion));
            return previouslyMarkedForDeletion;
        }


        private void OnReceivedHistStreamDesc(object sender, HistoricalStreamDescEventArgs e)
        {
            try
            {
                // A description that is empty or flagged as deleted removes the cached entry for
                // e.StreamID instead of updating it.
                if (e.IsEmpty || e.IsDeleted)
                {
                    RemoveHistStreamDesc(e.StreamID);
                    return;
                }
                
                // Rebuilds a local description from the event fields; its Storage_HistStreamID
                // comes from e.HistStreamID, while the cache key used below is e.StreamID.
                var descLocal = new TcIoTAlySPHistoricalStream_Desc(false)
                {
                    Storage_HistStreamID= e.HistStreamID,
                    Source = e.Source,
                    StreamTopic = e.StreamTopic,
                    StreamAlias = e.StreamAlias,
                    StreamSystemID = e.StreamSystemID,
                    SystemAlias = e.SystemAlias,
                    Layout= e.Layout,
                    CycleTime = e.CycleTime,
                    DataSize = e.DataSize,
                    IsEvtBsdStream = e.IsEvtBsdStream,
                    StreamType= e.StreamType,
                    Records = e.Records,
                    Storage = e.Storage,
                    RecordName = e.RecordName,
                    Address = e.Address,
                    SymbolMode = e.SymbolMode,
                    Symbols = e.Symbols,
                    Metadata = e.Metadata,                    
                };

                // Get delta between local (incomplete) DESC and received historical stream info to check for changed potentially required updates
                var localHistInfo = descLocal.Metadata.GetHistStreamInfo() ?? new Helper.Properties.TcIoTAlySP_HistStreamInfo();
                // Fills in SystemSource only when the event has one, Metadata exists and the local
                // info lacks one, so an existing value is never overwritten.
                if (!string.IsNullOrEmpty(e.SystemSource) && descLocal.Metadata != null && string.IsNullOrEmpty(localHistInfo.SystemSource))
                {
                    localHistInfo.SystemSource = e.SystemSource;
                    descLocal.Metadata.AddHistStreamInfo(localHistInfo);
                }
                // Coordinates are applied only when at least one is non-zero and they differ from
                // the local info. For example, received (0.0, 0.0) changes nothing, while received
                // (10.0, 0.0) against local (0.0, 0.0) writes both values back into Metadata.
                if ((e.Latitude != 0.0 || e.Longitude != 0.0) && descLocal.Metadata != null)
                {
                    if (localHistInfo.Latitude != e.Latitude || localHistInfo.Longitude != e.Longitude)
                    {
                        localHistInfo.Latitude = e.Latitude;
                        localHistInfo.Longitude = e.Longitude;
                        descLocal.Metadata.AddHistStreamInfo(localHistInfo);
                    }
                }              
                // Also raises HistStreamDescUpdated from inside this try block.
                UpdateHistStreamDesc(e.StreamID, descLocal);
            }
            catch (Exception ex)
            {
                // Catches failures while building the description and exceptions thrown by
                // HistStreamDescUpdated or HistStreamDescRemoved handlers; they are logged and
                // never reach Comm.
                ASP_Logging.LogStorageSpecificWarning("Error while receiving HisotircalStreamDesc from Slave: " + ex.Message, Comm?.StorageGuid ?? Guid.Empty);
            }
        }
        #endregion

        #region receive currently active historical streams

        /// <summary>
        /// Raised when active historical streams change
        /// </summary>
        public event EventHandler<ActivehistoricalStreamEventArgs> ActiveHistoricalStreamsChanged;
        /// <summary>
        /// Gets a copy of current active historical streams list
        /// </summary>
        public List<HistoricalStream> ActiveHistoricalStreams
        {
            get
            {
                _activeHistStreamsLock.EnterReadLock();
                try
                {
                    // A copy for the same reason as CurrentRecordings.
                    return _activeHistStreams.ToList();
                }
                finally
                {
                    _activeHistStreamsLock.ExitReadLock();
                }
            }
        }
        /// <summary>
        /// Clears the active historical streams list
        /// </summary>
        public void ClearActiveHistoricalStreams()
        {
            // Same pattern as ClearRecordings: replace only a non-empty list, and notify only when
            // something was cleared.
            bool hasActiveStreams;
            _activeHistStreamsLock.EnterWriteLock();
            try
            {
                hasActiveStreams = _activeHistStreams.Count > 0;
                if (hasActiveStreams)
                {
                    _activeHistStreams = new List<HistoricalStream>();
                }
            }
            finally
            {
                _activeHistStreamsLock.ExitWriteLock();
            }

            if (hasActiveStreams)
            {
                ActiveHistoricalStreamsChanged?.Invoke(this,
                    new ActivehistoricalStreamEventArgs(new List<HistoricalStream>()));
            }
        }

        /// <summary>
        /// Receive ActiveHistoricalStream event from Slave communication 
        /// </summary>
        private void OnReceivedActiveHistoricalStream(object sender, ActivehistoricalStreamEventArgs e)
        {
            var copy = new List<HistoricalStream>();
            _activeHistStreamsLock.EnterWriteLock();
            try
            {
                // Replaces the whole cache with the received list.
                _activeHistStreams = e.ActivehistStreamsList;
                copy = _activeHistStreams.ToList();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageSpecificWarning("Client Error Parsing active HistStreams: " + ex.Message, Comm?.StorageGuid ?? Guid.Empty);
            }
            finally
            {
                _activeHistStreamsLock.ExitWriteLock();
            }
            // Unlike OnReceivedActiveRecordings, this raises the event with this as sender instead
            // of Comm's sender, and with no update type.
            ActiveHistoricalStreamsChanged?.Invoke(this,
                new ActivehistoricalStreamEventArgs(copy));
        }
        #endregion
        /// <summary>
        /// Unsubscribes first so that no Comm event runs against the locks disposed below. Any
        /// later call that takes one of these locks throws ObjectDisposedException.
        /// </summary>
        public override void Dispose()
        {
            if (Comm != null)
            {
                Comm.ReceivedHistStreamDesc -= OnReceivedHistStreamDesc;
                Comm.ReceivedActiveHistoricalStream -= OnReceivedActiveHistoricalStream;
                Comm.ReceivedactiveRecordings -= OnReceivedActiveRecordings;
                Comm.ReceivedStreamDesc -= OnReceivedStreamDesc;
                Comm.ReceivedStreamSymbolInfo -= OnReceivedStreamSymbolInfo;
                Comm.ReceivedStorageMessage -= OnReceivedStorageMessage;
                Comm.ReceivedStorageStatistics -= OnReceivedStorageStatistics;
            }

            // Dispose all HistStreamTemps in the concurrent dictionary
            foreach (var histDesc in _histStreamDescs.Values)
            {
                histDesc?.Dispose();
            }
            
            _histStreamLock.Dispose();            
            _activeHistStreamsLock.Dispose();
            _recordingsLock.Dispose();

            base.Dispose();
        }

    }

    /// <summary>
    /// Event args for historical stream description changed event.
    /// </summary>
    public class HistStreamDescUpdatedEventArgs : EventArgs
    {        
        /// <summary>
        /// StreamId is the cache key; when the event comes from OnReceivedHistStreamDesc it can
        /// differ from desc.Storage_HistStreamID.
        /// </summary>
        public HistStreamDescUpdatedEventArgs(long streamId, TcIoTAlySPHistoricalStream_Desc desc)
        {
            StreamId = streamId;
            Desc = desc;
        }
        /// <summary>
        /// Gets the historical stream identifier
        /// </summary>
        public long StreamId { get; }
        /// <summary>
        /// Gets the updated historical stream description
        /// </summary>
        public TcIoTAlySPHistoricalStream_Desc Desc { get; } 
    }

    /// <summary>
    /// Event args for historical stream description removed event.
    /// </summary>
    public class HistStreamDescRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// wasToBeDeleted is true only when SendDeleteHistoricalStream marked the entry before it
        /// was removed.
        /// </summary>
        public HistStreamDescRemovedEventArgs(long streamId, bool wasToBeDeleted)
        {
            StreamId = streamId;
            WasToBeDeleted = wasToBeDeleted;
        }
        /// <summary>
        /// Gets the historical stream identifier that was removed from descriptions.
        /// </summary>
        public long StreamId { get; }
        /// <summary>
        /// Gets a value indicating whether the stream was previously marked for deletion.
        /// </summary>
        public bool WasToBeDeleted { get; }
    }
}
