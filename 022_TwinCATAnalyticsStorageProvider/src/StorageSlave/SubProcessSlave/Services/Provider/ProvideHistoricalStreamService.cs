/*
 * A background loop owns all describing: Start hooks both connection events and launches RunAsync,
 * the Reload overloads and those events only set a flag or reset store changes and release
 * _wakeUp, and the loop then runs PublishAll or PublishUpdates on its own thread. Refresh and
 * Withdraw keep _known in step with the storage, and Publish builds and sends one description from
 * a snapshot of _known. The lock is held only around reads and writes of _known, never across
 * storage or communication calls. Stop must follow Start, because it waits for the loop to end
 * before withdrawing the streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider
{
    /// <summary>
    /// Publishes one historical stream description (with its symbol info and location) per recording of
    /// the storage to the service. The first pass, and every Reload(), describes all recordings of the
    /// storage; afterwards the changes the storage queues in <see cref="DataStore.StorageUpdate"/> are
    /// drained once per interval: recording-level changes re-read the recording, record-level changes
    /// patch the known record list, deleted recordings withdraw their stream.
    /// </summary>
    internal class ProvideHistoricalStreamService : IProviderService
    {
        private const string ProviderName = "ProvideHistoricalStreams";

        /// <summary>
        /// Guards _known only; callers copy what they need out of it before calling the storage or
        /// InternalComm.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>Published recordings: historical ID -> recording and its records by record ID.</summary>
        private readonly Dictionary<long, (HistoricalRecordingInfo Recording, Dictionary<long, RecordInfo> Records)> _known =
            new Dictionary<long, (HistoricalRecordingInfo, Dictionary<long, RecordInfo>)>();
        /// <summary>
        /// Starts at zero, so each wait lasts the full interval unless a Reload releases it;
        /// releases add up, so several Reload calls can make passes run back to back.
        /// </summary>
        private readonly SemaphoreSlim _wakeUp = new SemaphoreSlim(0);
        private readonly int _publishIntervalMs;
        private CancellationTokenSource _cts;
        private Task _task;
        /// <summary>
        /// Volatile because Reload sets it from other threads while the loop reads and clears it;
        /// starting as true makes the first pass a full description.
        /// </summary>
        private volatile bool _reloadAll = true;
        /// <summary>
        /// Read and written only on the loop thread, so the initial progress events are raised once
        /// per instance.
        /// </summary>
        private bool _initialProvided;

        public ProvideHistoricalStreamService(SlaveComm_Client internalComm, DataStore storage, int publishIntervalMs = Settings.ASPConfigSettings_V2.DefaultHistStreamDescUpdateIntervalMs)
        {
            InternalComm = internalComm;
            Storage = storage;
            // An interval below the configured minimum is raised to that minimum.
            _publishIntervalMs = Math.Max(publishIntervalMs, Settings.ASPConfigSettings_V2.MinHistStreamDescUpdateIntervalMs);
        }

        private SlaveComm_Client InternalComm { get; }
        private DataStore Storage { get; }

        public event EventHandler<SlaveProviderErrorEventArgs> ProviderError;
        /// <summary>Progress of the first description of all recordings after Start.</summary>
        public event EventHandler<HistoricalStreamProvidingUpdateEventArgs> InitialProvidingUpdate;
        /// <summary>A recording was published for the first time or withdrawn.</summary>
        public event EventHandler RecordingSetChanged;

        public IReadOnlyCollection<long> KnownRecordingIDs
        {
            // Returns a copy, so a caller such as Stop can withdraw entries while enumerating it.
            get { lock (_lock) return _known.Keys.ToList(); }
        }

        public int StreamCount
        {
            get { lock (_lock) return _known.Count; }
        }

        public void Start()
        {
            InternalComm.ConnectionEstablished += OnConnectionEstablished;
            Storage.ConnectionEstablished += OnConnectionEstablished;
            _cts = new CancellationTokenSource();
            // A new token source on each Start, so the token that Stop cancels is the current
            // loop's.
            _task = Task.Run(() => RunAsync(_cts.Token));
        }

        public void Stop()
        {
            InternalComm.ConnectionEstablished -= OnConnectionEstablished;
            Storage.ConnectionEstablished -= OnConnectionEstablished;
            _cts?.Cancel();
            // Waiting first ensures no pass publishes after the withdrawals below; RunAsync ends
            // on cancellation by breaking, so the wait normally returns without an exception.
            try { _task?.Wait(); } catch (AggregateException) { }
            // the streams of this storage are withdrawn while the communication still stands
            foreach (long id in KnownRecordingIDs)
                Withdraw(id);
        }

        /// <summary>Describes all recordings of the storage again.</summary>
        public void Reload()
        {
            _reloadAll = true;
            _wakeUp.Release();
        }

        /// <summary>
        /// Describes one recording again: <paramref name="full"/> re-reads it from the storage,
        /// otherwise its known description is sent again (re-read when it is not known yet).
        /// </summary>
        public void Reload(long historicalID, bool full = false)
        {
            bool known;
            // Only the membership test is locked; Publish takes the lock again itself.
            lock (_lock) known = _known.ContainsKey(historicalID);
            // Resetting the store changes is the same step Publish uses to have a recording picked
            // up by a later pass; a known recording is sent again right away on the caller's
            // thread.
            if (full || !known)
                Storage.ResetStoreChanges(historicalID);
            else
                Publish(historicalID);
            // Wakes the loop so a queued change is handled now instead of after the interval.
            _wakeUp.Release();
        }

        /// <summary>The recording a published record belongs to, or null when no published recording holds it.</summary>
        public HistoricalRecordingInfo TryFindRecordingInfoForKnownRecord(long recordID)
        {
            // When no entry holds the record, FirstOrDefault yields the default tuple, whose
            // Recording is null.
            lock (_lock)
                return _known.Values.FirstOrDefault(k => k.Records.ContainsKey(recordID)).Recording;
        }

        /// <summary>
        /// A reconnect of either the communication or the storage describes everything again, which
        /// also covers sends skipped while disconnected.
        /// </summary>
        private void OnConnectionEstablished(object sender, EventArgs e) => Reload();

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // While the storage is not connected the pass is skipped, but the loop still
                    // waits, so it polls the status once per interval.
                    if (Storage.StorageStatus == eStorageStatus.Connected)
                    {
                        if (_reloadAll)
                            PublishAll();
                        else
                            PublishUpdates();
                    }
                    // A timeout and a release both just start the next pass; only cancellation
                    // throws here.
                    await _wakeUp.WaitAsync(_publishIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageError($"Storage {Storage.StorageGuid}: {ProviderName}: {ex.Message}", ex.StackTrace);
                    ProviderError?.Invoke(this, new SlaveProviderErrorEventArgs(ProviderName, ex.Message));
                    // ContinueWith swallows the cancellation of the delay, so Stop during this
                    // pause does not throw out of the catch; the loop condition then ends the
                    // loop.
                    await Task.Delay(_publishIntervalMs, token).ContinueWith(_ => { });
                }
            }
        }

        private void PublishAll()
        {
            // Cleared before the pass, so a Reload arriving while the pass runs sets it again and
            // causes one more full pass.
            _reloadAll = false;
            if (!_initialProvided)
                OnProvidingUpdate(HistoricalStreamProvidingUpdateState.Update, "Providing initial historical streams...");
            // queued changes are covered by the full description
            Storage.StorageUpdate?.GetStorageUpdates();
            // Recordings whose historical ID is zero or negative are never published.
            var recordings = Storage.Browse().Where(r => r.HistoricalID > 0).ToList();
            bool setChanged = false;
            foreach (var recording in recordings)
                setChanged |= Refresh(recording);
            // Published recordings the storage no longer lists are withdrawn.
            foreach (long stale in KnownRecordingIDs.Except(recordings.Select(r => r.HistoricalID)))
                setChanged |= Withdraw(stale);
            if (setChanged)
                RecordingSetChanged?.Invoke(this, EventArgs.Empty);
            // After the first full pass, InitialReady (with the count) and then Cleaned are raised
            // once each.
            if (!_initialProvided)
            {
                _initialProvided = true;
                OnProvidingUpdate(HistoricalStreamProvidingUpdateState.InitialReady, $"{recordings.Count} historical streams provided");
                OnProvidingUpdate(HistoricalStreamProvidingUpdateState.Cleaned, "Running");
            }
        }

        private void PublishUpdates()
        {
            bool setChanged = false;
            foreach (var group in Storage.StorageUpdate?.GetGroupedStorageUpdates() ?? Enumerable.Empty<List<RecordInfo_Status>>())
            {
                // A group shares one recording, so its first entry supplies the recording for all
                // of them.
                var recording = group[0].HistoricalRecordingInfo;
                long id = recording.HistoricalID;
                if (id <= 0)
                    continue;
                if (recording.Status == HistoricalRecordingInfo.HistoricalRecordingStatus.Deleted)
                {
                    setChanged |= Withdraw(id);
                    continue;
                }
                bool known;
                lock (_lock) known = _known.ContainsKey(id);
                // recording-level changes are queued with record ID -1
                if (!known || group.Any(u => u.RecordID < 0))
                {
                    // The current recording is re-read; the queued copy is used only when the
                    // storage returns null for it.
                    setChanged |= Refresh(Storage.GetHistoricalRecordingInfo(id) ?? recording);
                    continue;
                }
                lock (_lock)
                {
                    // Record-level patch: e.g. a group with record 5 Deleted and record 7 changed
                    // removes 5, stores the update as 7, then one Publish sends the recording.
                    var records = _known[id].Records;
                    foreach (var update in group)
                    {
                        if (update.Status == RecordStatus.Deleted)
                            records.Remove(update.RecordID);
                        else
                            records[update.RecordID] = update;
                    }
                }
                Publish(id);
            }
            if (setChanged)
                RecordingSetChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Re-reads a recording's records and publishes it; true when it was not published before.</summary>
        private bool Refresh(HistoricalRecordingInfo recording)
        {
            // ToDictionary throws on a duplicate record ID; RunAsync catches that, logs it and
            // reports it as a provider error.
            var records = Storage.BrowseRecords(recording).ToDictionary(r => r.RecordID);
            bool added;
            lock (_lock)
            {
                added = !_known.ContainsKey(recording.HistoricalID);
                // Replaces both the recording and its whole record set, dropping any patched
                // records.
                _known[recording.HistoricalID] = (recording, records);
            }
            Publish(recording.HistoricalID);
            return added;
        }

        /// <summary>Withdraws a published recording; true when it was published.</summary>
        private bool Withdraw(long historicalID)
        {
            bool removed;
            lock (_lock) removed = _known.Remove(historicalID);
            // The entry is dropped even while disconnected; then no delete is sent.
            if (removed && InternalComm.Connected)
            {
                int result = InternalComm.DeleteHistoricalStream(historicalID);
                // A non-zero result is only logged: the entry is already gone and is not retried.
                if (result != 0)
                    ASP_Logging.LogStorageError($"Delete historical stream description [{historicalID}]. Error Code: {result}");
            }
            return removed;
        }

        private void Publish(long historicalID)
        {
            HistoricalRecordingInfo recording;
            List<RecordInfo> records;
            lock (_lock)
            {
                if (!_known.TryGetValue(historicalID, out var entry))
                    return;
                recording = entry.Recording;
                // Ordered by start time so the descriptor's records list is chronological and the
                // last entry names the most recently started record.
                records = entry.Records.Values.OrderBy(r => r.StartTimestampTicks).ToList();
            }
            // Nothing is queued for retry here; the reload on reconnect sends it again.
            if (!InternalComm.Connected)
                return;

            Storage.GetHeader(recording, out Guid layout, out uint cycleTime, out uint dataSize);
            Storage.GetSymInfo(recording, out byte[] symbolInfo);
            // The last out value is not used.
            bool located = Storage.GetLocation(recording, out string address, out double longitude, out double latitude, out _);

            // metadata: the properties the storage holds (none where it returns null)
            var metadata = new TcIoTAlySP_StreamDescMetadata();
            if (Storage.GetHistoricalStreamMetadata(historicalID) is TcIoTAlySP_PropertyObject recordingProperties)
                metadata.AddRecordingProperty(recordingProperties);
            metadata.AddSymbolsProperty(Storage.GetHistoricalSymbolPropertiesOfRecording(historicalID));
            metadata.AddHistStreamInfo(new TcIoTAlySP_HistStreamInfo { SystemSource = recording.SystemSource, Latitude = latitude, Longitude = longitude });
            metadata.AddStorageSpecificInfo(Storage.GetStorageSpecificInfo(recording));
            foreach (var record in records)
                if (Storage.GetHistoricalPropertiesOfRecord(record.RecordID) is TcIoTAlySP_PropertyObject recordProperties)
                    metadata.AddRecordProperty(record.RecordID, recordProperties);

            var desc = new TcIoTAlySPHistoricalStream_Desc
            {
                Source = "TwinCAT Analytics Storage Provider",
                StreamTopic = recording.Topic,
                StreamAlias = recording.Alias,
                StreamSystemID = recording.SystemID,
                SystemAlias = recording.SystemIDAlias,
                Layout = layout,
                CycleTime = cycleTime,
                DataSize = dataSize,
                IsEvtBsdStream = recording.StreamType == HistoricalRecordingInfo.RecordingStreamType.EventbasedStream,
                StreamType = recording.LoggerStreamType,
                Records = records.Select(r => r.ToRecordTimestamps()).ToList(),
                Storage = Storage.StorageGuid,
                Storage_HistStreamID = historicalID,
                RecordName = records.LastOrDefault()?.RecordName ?? string.Empty,
                Address = located ? address ?? string.Empty : string.Empty,
                Metadata = metadata,
            };

            // The sends form a chain: device description only when a location exists, then the
            // stream description, then symbol info only when non-empty; the first non-zero result
            // skips the rest.
            int result = 0;
            if (located)
            {
                var device = new TcIoTDevice_Desc { Timestamp = DateTime.Now, Online = true, Location = new GeoData { Address = address, Longitude = longitude.ToString(), Latitude = latitude.ToString() } };
                result = InternalComm.SendDeviceDescription(historicalID, device);
            }
            if (result == 0)
                result = InternalComm.SendStreamDescription(historicalID, desc);
            if (result == 0 && symbolInfo?.Length > 0)
                result = InternalComm.SendStreamSymbolInfo(historicalID, symbolInfo);
            if (result != 0)
            {
                ASP_Logging.LogStorageError($"Send historical stream description [{historicalID}]. Error Code: {result}");
                // the next pass tries again
                Storage.ResetStoreChanges(historicalID);
            }
        }

        private void OnProvidingUpdate(HistoricalStreamProvidingUpdateState state, string message)
        {
            InitialProvidingUpdate?.Invoke(this, new HistoricalStreamProvidingUpdateEventArgs(state, message));
        }
    }
}
