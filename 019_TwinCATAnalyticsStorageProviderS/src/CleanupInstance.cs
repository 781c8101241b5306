/*
 * Manages one cleanup instance: its settings, its run state, and the pruning of aged data from a
 * data store in one of three modes (time window, sample count, or data size). Prune is the
 * per-check entry point. It checks that the store is connected, the instance is not stopped and
 * the mode is supported. It then resolves the scoped records, updates target availability, notes
 * first-seen records, warns once about blob granularity, and dispatches to a mode-specific pass.
 * For time-based Batch publishing, Prune only queues a cutoff, which ConfirmBatch later takes to
 * publish and delete. Each pass fills the deleted and changed record ID lists, LastPruneHadChanges
 * and StartTimestamp, which BuildInternalInfo and callers read afterwards. _stateLock guards the
 * state shared between configuration calls and passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Enum;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    internal sealed class CleanupInstance
    {
        /// <summary>
        /// Ticks are 100-nanosecond units, the same unit as DateTime.ToFileTimeUtc in
        /// ComputeTimeCutoff: 60 × 10,000,000 = 600,000,000 per minute.
        /// </summary>
        private const long TicksPerMinute = 60L * 10000L * 1000L;
        /// <summary>
        /// 10,000,000 ticks per second, used to scale the store's maximum blob duration in the
        /// granularity estimates.
        /// </summary>
        private const long TicksPerSecond = 10000L * 1000L;

        /// <summary>
        /// Cutoff of a time-based Batch pass that is waiting for a publish acknowledgement; 0 means
        /// nothing is pending. Prune sets it only while it is 0, ConfirmBatch takes it and zeroes
        /// it, and a retarget or a Publish change discards it.
        /// </summary>
        private long _pendingBatchCutoff = 0;
        private bool _stopped = false;
        /// <summary>
        /// One-shot flag so the blob-granularity caveat is logged once; it is re-armed when the
        /// mode, the mode parameter or the target changes.
        /// </summary>
        private bool _blobCapWarningLogged = false;
        /// <summary>
        /// Separate one-shot flag for the data-based estimate, which reads the store header. It is
        /// set before the read, so a failing read is not repeated every pass.
        /// </summary>
        private bool _dataBasedBlobCheckDone = false;
        /// <summary>
        /// Set by MarkStarted. While null, IsLifetimeExpired reports false.
        /// </summary>
        private DateTime? _startedAtUtc = null;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Record IDs seen in earlier passes. MarkRecordsObserved uses it to find records seen for
        /// the first time and trims it to the current set.
        /// </summary>
        private readonly HashSet<long> _recordsObservedBefore = new HashSet<long>();
        /// <summary>
        /// Record scope only: becomes true once the target record shows up in the active set.
        /// HandleRecordActivityTransition requests nothing before that.
        /// </summary>
        private bool _recordSeenActive = false;
        /// <summary>
        /// Starts true, so the first pass that finds no target registers a transition and logs "not
        /// found".
        /// </summary>
        private bool _hasTarget = true;
        /// <summary>
        /// Per-pass result lists, cleared at the start of Prune and ConfirmBatch. BuildInternalInfo
        /// copies them, so the snapshot survives the next clear.
        /// </summary>
        private readonly List<long> _lastPruneDeletedRecordIDs = new List<long>();
        private readonly List<long> _lastPruneChangedRecordIDs = new List<long>();

        internal CleanupInstance(CleanupSettings settings)
        {
            // On this first call Configuration is still null, so Apply treats neither the mode nor
            // the target as changed and resets or logs nothing.
            Apply(settings);
        }

        internal Guid Key { get; private set; }

        internal CleanupSettings Configuration { get; private set; }

        /// <summary>
        /// Word inserted into log messages: "Ringbuffer" for Record scope, "cleanup" for every
        /// other scope.
        /// </summary>
        internal string InstanceWord =>
            Configuration.Scope != CleanupScope.Record ? "cleanup" : "Ringbuffer";

        /// <summary>
        /// Returns a user-facing description of this instance's target for log
        /// messages — "Ringbuffer AliasName[RecordID]" for a single-record
        /// cleanup target, or null for a historical-recording scoped instance
        /// (which keeps the plain TargetID wording in logs).
        /// </summary>
        internal string ResolveTargetDisplay(DataStore storage)
        {
            if (Configuration.Scope != CleanupScope.Record)
            {
                return null;
            }

            try
            {
                // Each null-conditional step yields a null alias when the storage, the record info
                // or its recording is missing; string interpolation renders null as empty, giving
                // for example "Ringbuffer [42]".
                string alias = storage?.GetRecordInfo(Configuration.TargetID)?.HistoricalRecordingInfo?.Alias;
                return $"Ringbuffer {alias}[{Configuration.TargetID}]";
            }
            catch
            {
                // Any exception from the lookup falls back to the ID-only form, so building a log
                // message does not throw from here.
                return $"Ringbuffer [{Configuration.TargetID}]";
            }
        }

        /// <summary>
        /// Earliest start timestamp, in FILETIME ticks, of the remaining data. A pass overwrites it
        /// only when it computes a positive value; otherwise the previous value is kept and
        /// returned. Retargeting resets it to 0.
        /// </summary>
        internal long StartTimestamp { get; private set; } = 0;

        internal bool LastPruneHadChanges { get; private set; } = false;

        internal IReadOnlyList<long> LastPruneDeletedRecordIDs => _lastPruneDeletedRecordIDs;
        internal IReadOnlyList<long> LastPruneChangedRecordIDs => _lastPruneChangedRecordIDs;

        /// <summary>
        /// True only for the call that flipped _hasTarget. Prune and both availability checks clear
        /// it first.
        /// </summary>
        internal bool LastTargetStatusChanged { get; private set; } = false;

        internal bool HasTarget => _hasTarget;

        /// <summary>
        /// Clamps the interval to at least one second; for example, a configured 200 ms yields
        /// 1000.
        /// </summary>
        internal int CheckIntervalMs => Math.Max(1000, Configuration.CheckInterval);

        internal bool HasPendingBatch
        {
            get
            {
                lock (_stateLock)
                {
                    return _pendingBatchCutoff > 0;
                }
            }
        }

        internal bool IsStopped
        {
            get
            {
                lock (_stateLock)
                {
                    return _stopped;
                }
            }
        }

        /// <summary>
        /// Lifetime is in minutes, and 0 or less means unlimited. For example, Lifetime 30 with a
        /// start at 10:00 UTC is expired from 10:30 UTC on.
        /// </summary>
        internal bool IsLifetimeExpired
        {
            get
            {
                lock (_stateLock)
                {
                    if (Configuration.Lifetime <= 0 || !_startedAtUtc.HasValue)
                    {
                        return false;
                    }

                    return DateTime.UtcNow - _startedAtUtc.Value >= TimeSpan.FromMinutes(Configuration.Lifetime);
                }
            }
        }

        /// <summary>
        /// Returns true only for the call that performs the transition, so a stop can be acted on
        /// once; later calls return false until MarkStarted clears the flag.
        /// </summary>
        internal bool MarkStopped()
        {
            lock (_stateLock)
            {
                if (_stopped)
                {
                    return false;
                }

                _stopped = true;
                return true;
            }
        }

        /// <summary>
        /// Also clears _recordSeenActive, so after a restart the target must be seen active again
        /// before HandleRecordActivityTransition can return true.
        /// </summary>
        internal void MarkStarted()
        {
            lock (_stateLock)
            {
                _startedAtUtc = DateTime.UtcNow;
                _stopped = false;
                _recordSeenActive = false;
            }
        }

        /// <summary>
        /// Returns true when a Record-scoped target is absent from the active set after having been
        /// seen active earlier. A null set counts as absent. Other scopes always return false.
        /// </summary>
        internal bool HandleRecordActivityTransition(IReadOnlyCollection<long> activeRecords)
        {
            lock (_stateLock)
            {
                if (Configuration.Scope != CleanupScope.Record)
                {
                    return false;
                }

                // The observed record is back - just track it; no action.
                if (activeRecords != null && activeRecords.Contains(Configuration.TargetID))
                {
                    _recordSeenActive = true;
                    return false;
                }

                // Target currently inactive: stop only once it has first been seen active.
                return _recordSeenActive;
            }
        }

        /// <summary>
        /// Replaces the whole configuration. A Mode or ModeParameter change re-arms the one-shot
        /// warnings. A TargetID change also resets the start timestamp, availability, observation
        /// history and warnings, and drops a pending batch without deleting anything.
        /// </summary>
        internal void Apply(CleanupSettings settings, DataStore storage = null)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            lock (_stateLock)
            {
                // Both flags compare against the previous settings, so they must be computed
                // before Configuration is overwritten below.
                bool targetChanged = Configuration != null && Configuration.TargetID != settings.TargetID;
                bool modeChanged = Configuration != null &&
                                   (Configuration.Mode != settings.Mode ||
                                    Configuration.ModeParameter != settings.ModeParameter);
                Configuration = settings;
                Key = settings.CleanupKey;
                if (modeChanged)
                {
                    _blobCapWarningLogged = false;
                    _dataBasedBlobCheckDone = false;
                }

                // A settings change that keeps the same TargetID leaves all runtime tracking
                // intact.
                if (!targetChanged)
                {
                    return;
                }

                // The start timestamp and the observation history describe the old target's data,
                // so keeping them would mix two targets' state.
                StartTimestamp = 0;
                _recordSeenActive = false;
                _hasTarget = true;
                LastTargetStatusChanged = false;
                _blobCapWarningLogged = false;
                _dataBasedBlobCheckDone = false;
                _recordsObservedBefore.Clear();
                // A pending cutoff was computed from the old target's records, so it is discarded
                // rather than later confirmed against the new target.
                if (_pendingBatchCutoff > 0)
                {
                    _pendingBatchCutoff = 0;
                    ASP_Logging.LogCleanupSpecificWarning(
                        "aborted a pending batch acknowledgement wait because the TargetID was reassigned; no data was deleted yet.",
                        storage?.StorageGuid ?? Guid.Empty,
                        Key,
                        "",
                        ResolveTargetDisplay(storage));
                }
            }
        }

        /// <summary>
        /// Copies only the updatable fields, and keeps CleanupKey, Mode, Scope and TargetID from
        /// the current settings. Because of that, the retarget reset in Apply never applies here.
        /// The storage GUID is read before the lock and only used for logging.
        /// </summary>
        internal void ApplyUpdate(CleanupSettingsUpdate update, DataStore storage = null)
        {
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            Guid storageGuid = storage?.StorageGuid ?? Guid.Empty;
            lock (_stateLock)
            {
                CleanupSettings current = Configuration;
                // ConfirmBatch always publishes, so a batch queued under one Publish mode is
                // abandoned when Publish changes; the next Prune computes a new cutoff.
                if (_pendingBatchCutoff > 0 && update.Publish != current.Publish)
                {
                    _pendingBatchCutoff = 0;
                    ASP_Logging.LogCleanupSpecificWarning(
                        $"aborted a pending batch acknowledgement wait because Publish changed from {current.Publish} to {update.Publish}; no data was deleted yet, the aged window will be reconsidered by the next prune pass under the new Publish mode.",
                        storageGuid,
                        Key,
                        "",
                        ResolveTargetDisplay(storage));
                }

                // A changed threshold invalidates the one-shot "blob cap too
                // coarse" warning - re-evaluate it.
                if (update.ModeParameter != current.ModeParameter)
                {
                    _blobCapWarningLogged = false;
                    _dataBasedBlobCheckDone = false;
                }

                // The instance identity (CleanupKey/Mode/Scope/TargetID) is
                // preserved - an UpdateCleanup cannot retarget the instance.
                Configuration = new CleanupSettings(
                    cleanupKey: current.CleanupKey,
                    mode: current.Mode,
                    modeParameter: update.ModeParameter,
                    checkInterval: update.CheckInterval,
                    publish: update.Publish,
                    resultTopic: update.ResultTopic,
                    connSettings: update.ConnSettings,
                    brokerAlias: update.BrokerAlias,
                    retainRecords: update.RetainRecords,
                    autoStart: update.AutoStart,
                    scope: current.Scope,
                    targetID: current.TargetID,
                    referenceTime: update.ReferenceTime,
                    lifetime: update.Lifetime,
                    alias: update.Alias
                    );
            }
        }

        /// <summary>
        /// Builds the descriptor under the lock so the configuration, the status message and
        /// HasTarget come from one consistent state; the status value itself comes from the caller.
        /// </summary>
        internal TcIoTAlySPCleanup_Desc BuildDesc(CleanupInstanceStatus status)
        {
            lock (_stateLock)
            {
                return new TcIoTAlySPCleanup_Desc
                {
                    CleanupKey = Key,
                    Mode = Configuration.Mode,
                    ModeParameter = Configuration.ModeParameter,
                    CheckInterval = Configuration.CheckInterval,
                    RetainRecords = Configuration.RetainRecords,
                    AutoStart = Configuration.AutoStart,
                    Scope = Configuration.Scope,
                    TargetID = Configuration.TargetID,
                    ReferenceTime = Configuration.ReferenceTime,
                    Lifetime = Configuration.Lifetime,
                    Alias = Configuration.Alias,
                    Status = status,
                    StatusMessage = BuildStatusMessage(),
                    HasTarget = _hasTarget
                };
            }
        }

        /// <summary>
        /// Runs with _stateLock already held by BuildDesc. HasPendingBatch takes the same lock
        /// again, which C# lock allows because it is reentrant. Precedence: missing target first,
        /// then pending batch, otherwise an empty message.
        /// </summary>
        private string BuildStatusMessage()
        {
            if (!_hasTarget)
            {
                // Every scope other than Recording is worded as "record".
                string scopeWord = Configuration.Scope == CleanupScope.Recording ? "recording" : "record";
                return $"Waiting for target data - no matching {scopeWord} found yet for TargetID {Configuration.TargetID}.";
            }

            if (!HasPendingBatch)
            {
                return string.Empty;
            }

            return "Cleanup batch awaiting publish acknowledgement";
        }

        /// <summary>
        /// The ID lists are copied only when dataChanged is true; otherwise empty lists are sent.
        /// Copying keeps the snapshot independent of the next pass clearing the source lists.
        /// </summary>
        internal CleanupInternalDescInfo BuildInternalInfo(bool dataChanged = false)
        {
            lock (_stateLock)
            {
                return new CleanupInternalDescInfo
                {
                    Publish = Configuration.Publish,
                    ResultTopic = Configuration.ResultTopic,
                    BrokerAlias = Configuration.BrokerAlias,
                    DataChanged = dataChanged,
                    DeletedRecordIDs = dataChanged ? new List<long>(_lastPruneDeletedRecordIDs) : new List<long>(),
                    ChangedRecordIDs = dataChanged ? new List<long>(_lastPruneChangedRecordIDs) : new List<long>(),
                };
            }
        }

        /// <summary>
        /// Returns StartTimestamp in every case. Each early exit (store missing or not connected,
        /// instance stopped, mode unsupported, no scoped records, non-positive cutoff, batch
        /// queued) returns the value unchanged.
        /// </summary>
        internal long Prune(DataStore storage, ICleanupPublisher publisher, IReadOnlyCollection<long> activeRecords)
        {
            // The per-pass outputs are reset before any guard, so an early return reports no
            // changes and no IDs.
            LastPruneHadChanges = false;
            LastTargetStatusChanged = false;
            _lastPruneDeletedRecordIDs.Clear();
            _lastPruneChangedRecordIDs.Clear();
            if (storage == null || storage.StorageStatus != eStorageStatus.Connected)
            {
                return StartTimestamp;
            }

            if (IsStopped)
            {
                return StartTimestamp;
            }

            if (!IsModeSupported(storage))
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"mode {Configuration.Mode} is not supported by the store; prune skipped.",
                    storage.StorageGuid,
                    Key,
                    "",
                    ResolveTargetDisplay(storage));
                return StartTimestamp;
            }

            List<RecordInfo> records = GetScopedRecords(storage);
            // Availability is updated before the empty check, so a vanished target is logged and
            // shown in BuildDesc even though the pass stops here.
            UpdateTargetAvailability(records.Count > 0, storage.StorageGuid, storage);
            if (records.Count == 0)
            {
                return StartTimestamp;
            }

            // Must run before any pass: the passes skip deleting empty records that appear here
            // for the first time.
            HashSet<long> firstObservationIDs = MarkRecordsObserved(records);
            // Runs every pass but returns at once after the warning has been logged.
            WarnIfBatchGranularityMayExceedLimit(storage, records);

            if (Configuration.Mode == CleanupMode.SampleCntBased)
            {
                return RunSampleCntPass(storage, records, activeRecords, firstObservationIDs);
            }

            if (Configuration.Mode == CleanupMode.DataBased)
            {
                return RunDataBasedPass(storage, records, activeRecords, firstObservationIDs);
            }

            // Only the time-based mode reaches this point. A cutoff of 0 means the DataTime
            // reference found no record with a positive end timestamp.
            long cutoff = ComputeTimeCutoff(records);
            if (cutoff <= 0)
            {
                return StartTimestamp;
            }

            // In Batch mode this pass only queues the cutoff. The first queued cutoff stays fixed
            // until ConfirmBatch takes it, and deletion happens there.
            if (Configuration.Publish == CleanupPublishMode.Batch)
            {
                lock (_stateLock)
                {
                    if (_pendingBatchCutoff == 0)
                    {
                        _pendingBatchCutoff = cutoff;
                    }
                }
                return StartTimestamp;
            }

            // Continuous publishes each aged window before deleting it. Any other mode that
            // reaches here deletes without publishing.
            bool publish = Configuration.Publish == CleanupPublishMode.Continuous;
            return RunTimePrunePass(storage, publisher, cutoff, records, activeRecords, publish, out _, firstObservationIDs);
        }

        /// <summary>
        /// Changes state only on a real transition. The lock covers the flag update, while the log
        /// call happens after the lock is released. When storage is null, as from the availability
        /// checks, the target display is null.
        /// </summary>
        private void UpdateTargetAvailability(bool targetFound, Guid storageGuid, DataStore storage = null)
        {
            lock (_stateLock)
            {
                if (targetFound == _hasTarget)
                {
                    return;
                }

                _hasTarget = targetFound;
                LastTargetStatusChanged = true;
            }

            // Resolving the display may query the store, which the availability checks cannot do
            // since they pass no storage.
            string targetDisplay = storage != null ? ResolveTargetDisplay(storage) : null;

            if (!targetFound)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"target ({Configuration.Scope}={Configuration.TargetID}) not found; the {InstanceWord} instance keeps waiting for it to become available.",
                    storageGuid,
                    Key,
                    "",
                    targetDisplay);
            }
            else
            {
                ASP_Logging.LogCleanupSpecificInfo(
                    $"target ({Configuration.Scope}={Configuration.TargetID}) is now available; resuming normal operation.",
                    storageGuid,
                    Key,
                    "",
                    targetDisplay);
            }
        }

        /// <summary>
        /// Only re-detects a missing Record-scoped target. It can set availability to true but
        /// never to false; loss is only detected by Prune's lookup.
        /// </summary>
        internal void CheckTargetAvailabilityViaActiveRecords(IReadOnlyCollection<long> activeRecords, Guid storageGuid)
        {
            lock (_stateLock)
            {
                LastTargetStatusChanged = false;
            }

            // Reads _hasTarget after the lock is released; UpdateTargetAvailability re-checks it
            // under the lock before changing anything.
            if (_hasTarget || Configuration.Scope != CleanupScope.Record || IsStopped)
            {
                return;
            }

            if (activeRecords != null && activeRecords.Contains(Configuration.TargetID))
            {
                UpdateTargetAvailability(true, storageGuid);
            }
        }

        /// <summary>
        /// For Recording scope this check can flip availability either way, depending on whether
        /// the supplied list contains TargetID; a null list counts as not found.
        /// </summary>
        internal void CheckTargetAvailabilityViaAvailableRecordings(IReadOnlyCollection<long> availableRecordings, Guid storageGuid)
        {
            lock (_stateLock)
            {
                LastTargetStatusChanged = false;
            }

            if (Configuration.Scope != CleanupScope.Recording || IsStopped)
            {
                return;
            }

            bool targetFound = availableRecordings != null && availableRecordings.Contains(Configuration.TargetID);
            UpdateTargetAvailability(targetFound, storageGuid);
        }

        /// <summary>
        /// Record scope yields zero or one record. Recording scope yields every record browsed from
        /// the recording, or an empty list when the recording or the browse result is null.
        /// </summary>
        private List<RecordInfo> GetScopedRecords(DataStore storage)
        {
            List<RecordInfo> records = new List<RecordInfo>();
            if (Configuration.Scope == CleanupScope.Record)
            {
                RecordInfo record = storage.GetRecordInfo(Configuration.TargetID);
                if (record != null)
                {
                    records.Add(record);
                }
                return records;
            }

            HistoricalRecordingInfo recording = storage.GetHistoricalRecordingInfo(Configuration.TargetID);
            if (recording != null)
            {
                var browsed = storage.BrowseRecords(recording);
                if (browsed != null)
                {
                    records.AddRange(browsed);
                }
            }

            return records;
        }

        /// <summary>
        /// Returns the IDs first seen in this call and forgets IDs that are no longer present, so a
        /// record that vanishes and returns counts as new again. Example: memory {1,2}, current
        /// {2,3} returns {3} and leaves memory {2,3}.
        /// </summary>
        private HashSet<long> MarkRecordsObserved(List<RecordInfo> records)
        {
            var currentIDs = new HashSet<long>();
            var firstObservationIDs = new HashSet<long>();
            foreach (RecordInfo record in records)
            {
                currentIDs.Add(record.RecordID);
                if (_recordsObservedBefore.Add(record.RecordID))
                {
                    firstObservationIDs.Add(record.RecordID);
                }
            }

            _recordsObservedBefore.RemoveWhere(id => !currentIDs.Contains(id));
            return firstObservationIDs;
        }

        /// <summary>
        /// Returns null when the record cannot be opened; every caller treats null as "skip this
        /// record this pass".
        /// </summary>
        private DataStorageItem SafeInitializeExistingStorageItem(DataStore storage, RecordInfo record)
        {
            try
            {
                return storage.InitializeExistingStorageItem(record);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"could not access record {record.RecordID}, skipping it this pass: {ex.Message}",
                    storage.StorageGuid, Key, "");
                return null;
            }
        }

        /// <summary>
        /// Returning false keeps the record out of the deleted list, so the next pass tries again.
        /// </summary>
        private bool SafeDeleteRecord(DataStore storage, RecordInfo record)
        {
            try
            {
                storage.DeleteRecord(record.RecordID);
                return true;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"could not delete emptied record {record.RecordID}, will retry next pass: {ex.Message}",
                    storage.StorageGuid, Key, "");
                return false;
            }
        }

        /// <summary>
        /// The window is ModeParameter minutes in ticks; for example, 10 gives 6,000,000,000. With
        /// DataTime the cutoff is relative to the newest end timestamp among the scoped records,
        /// otherwise relative to the current UTC time as a FILETIME value.
        /// </summary>
        private long ComputeTimeCutoff(IReadOnlyList<RecordInfo> records)
        {
            long windowTicks = Configuration.ModeParameter * TicksPerMinute;
            if (Configuration.ReferenceTime == CleanupReferenceTime.DataTime)
            {
                long newestEnd = 0;
                foreach (RecordInfo record in records)
                {
                    if (record.EndTimestampTicks > newestEnd)
                    {
                        newestEnd = record.EndTimestampTicks;
                    }
                }

                // No record has a positive end, so there is no reference point; 0 tells Prune to
                // skip the pass.
                if (newestEnd <= 0)
                {
                    return 0;
                }

                return newestEnd - windowTicks;
            }

            return DateTime.UtcNow.ToFileTimeUtc() - windowTicks;
        }

        /// <summary>
        /// Maps the configured mode onto the store's supported-mode flags; a null store or an
        /// unrecognised mode counts as unsupported.
        /// </summary>
        private bool IsModeSupported(DataStore storage)
        {
            ICleanupStore rbStore = storage;
            if (rbStore == null)
            {
                return false;
            }

            switch (Configuration.Mode)
            {
                case CleanupMode.TimeBased:
                    return rbStore.SupportedModes.HasFlag(CleanupModeSupport.TimeBased);
                case CleanupMode.SampleCntBased:
                    return rbStore.SupportedModes.HasFlag(CleanupModeSupport.SampleCnt);
                case CleanupMode.DataBased:
                    return rbStore.SupportedModes.HasFlag(CleanupModeSupport.DataBased);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only stores that delete whole blobs (Batch granularity) with a positive maximum blob
        /// duration can leave more data than configured, so every other store returns early.
        /// </summary>
        private void WarnIfBatchGranularityMayExceedLimit(DataStore storage, IReadOnlyList<RecordInfo> records)
        {
            if (_blobCapWarningLogged)
            {
                return;
            }

            ICleanupStore rbStore = storage;
            if (rbStore == null || rbStore.DeleteGranularity != CleanupDeleteGranularity.Batch)
            {
                return;
            }

            // A store without a blob cap has nothing to check against.
            if (rbStore.MaxBlobDurationSeconds <= 0)
            {
                return;
            }

            // Compares the configured threshold with the store's max blob cap: exact for Time-based,
            // estimated from the fastest cycle time for Sample count and from the record's nominal
            // cycle time/sample size for Data based.
            if (Configuration.Mode == CleanupMode.TimeBased)
            {
                // Exact comparison in seconds. For example, a 10 min window is 600 s: a 900 s cap
                // warns, while a cap of 600 s or less does not.
                long thresholdSeconds = Configuration.ModeParameter * 60L;
                if (rbStore.MaxBlobDurationSeconds <= thresholdSeconds)
                {
                    return;
                }

                _blobCapWarningLogged = true;
                ASP_Logging.LogCleanupSpecificWarning(
                    $"store's configured max blob duration ({rbStore.MaxBlobDurationSeconds}s) exceeds this {InstanceWord}'s window ({thresholdSeconds}s); deletion snaps to blob boundaries, so more data than configured may remain until a blob closes.",
                    storage.StorageGuid, Key, "", ResolveTargetDisplay(storage));
            }
            else if (Configuration.Mode == CleanupMode.SampleCntBased)
            {
                // Picks the smallest positive CycleTime among the scoped records, which gives the
                // highest sample rate and so the largest blob estimate. Records with a cycle time
                // of 0 or less are ignored.
                long fastestCycleTimeMs = 0;
                foreach (RecordInfo record in records)
                {
                    if (record.CycleTime > 0 && (fastestCycleTimeMs == 0 || record.CycleTime < fastestCycleTimeMs))
                    {
                        fastestCycleTimeMs = record.CycleTime;
                    }
                }

                // No usable cycle time means no estimate; the generic caveat is logged instead,
                // and it also sets the one-shot flag.
                if (fastestCycleTimeMs <= 0)
                {
                    LogGenericCaveat(storage, rbStore, $"sample count");
                    return;
                }

                // Example: a 60 s cap is 600,000,000; divided by a fastest CycleTime of 10,000
                // this gives 60,000. A limit of 50,000 then warns, and a limit of 60,000 does not.
                long estimatedSamplesPerBlob = rbStore.MaxBlobDurationSeconds * TicksPerSecond / fastestCycleTimeMs;
                if (estimatedSamplesPerBlob <= Configuration.ModeParameter)
                {
                    return;
                }

                _blobCapWarningLogged = true;
                ASP_Logging.LogCleanupSpecificWarning(
                    $"a single closed blob (max duration {rbStore.MaxBlobDurationSeconds}s) can hold ~{estimatedSamplesPerBlob} samples at the fastest in-scope record's cycle time, exceeding the configured sample-count limit ({Configuration.ModeParameter}); deletion snaps to blob boundaries, so more data than configured may remain until a blob closes.",
                    storage.StorageGuid, Key, "", ResolveTargetDisplay(storage));
            }
            else if (Configuration.Mode == CleanupMode.DataBased)
            {
                WarnIfDataBasedBlobExceedsLimit(storage, rbStore, records);
            }
        }

        /// <summary>
        /// Estimates the size of a closed blob from the store header's nominal cycle time and sample
        /// size and warns once if it exceeds the configured data size limit.
        /// </summary>
        private void WarnIfDataBasedBlobExceedsLimit(DataStore storage, ICleanupStore rbStore, IReadOnlyList<RecordInfo> records)
        {
            if (_dataBasedBlobCheckDone)
            {
                return;
            }
            _dataBasedBlobCheckDone = true;

            // Uses only the first record's recording header; Prune guarantees at least one record
            // here.
            HistoricalRecordingInfo recording = records[0].HistoricalRecordingInfo;
            if (recording == null)
            {
                LogGenericCaveat(storage, rbStore, $"data size (MB)");
                return;
            }

            uint sampleCycleTimeNs, sampleSize;
            try
            {
                // Only the cycle time and the sample size are used; the first header output is
                // discarded.
                storage.GetHeader(recording, out _, out sampleCycleTimeNs, out sampleSize);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"could not read the store header to estimate blob size: {ex.Message}",
                    storage.StorageGuid, Key, "", ResolveTargetDisplay(storage));
                LogGenericCaveat(storage, rbStore, $"data size (MB)");
                return;
            }

            // Both values are unsigned, so this rejects only zeros, which would otherwise give no
            // estimate or divide by zero below.
            if (sampleCycleTimeNs <= 0 || sampleSize <= 0)
            {
                LogGenericCaveat(storage, rbStore, $"data size (MB)");
                return;
            }

            // Example: a 60 s cap is 600,000,000, and divided by a cycle time of 1,000,000 gives
            // 600 samples. At 1,048,576 bytes per sample that is 600 MB, which warns against a 500
            // MB limit.
            long estimatedSamplesPerBlob = rbStore.MaxBlobDurationSeconds * TicksPerSecond / sampleCycleTimeNs;
            double estimatedBytes = (double)estimatedSamplesPerBlob * sampleSize;
            double estimatedMb = estimatedBytes / 1048576.0;
            if (estimatedMb <= Configuration.ModeParameter)
            {
                return;
            }

            _blobCapWarningLogged = true;
            ASP_Logging.LogCleanupSpecificWarning(
                $"a single closed blob (max duration {rbStore.MaxBlobDurationSeconds}s) can hold ~{estimatedMb:0.0} MB at the record's nominal cycle time/sample size, exceeding the configured data size limit ({Configuration.ModeParameter} MB); deletion snaps to blob boundaries, so more data than configured may remain until a blob closes.",
                storage.StorageGuid, Key, "", ResolveTargetDisplay(storage));
        }

        /// <summary>
        /// Fallback when no estimate is possible: logs the general blob caveat once and sets the
        /// shared one-shot flag.
        /// </summary>
        private void LogGenericCaveat(DataStore storage, ICleanupStore rbStore, string unit)
        {
            _blobCapWarningLogged = true;
            ASP_Logging.LogCleanupSpecificWarning(
                $"store only deletes whole closed blobs (configured max blob duration {rbStore.MaxBlobDurationSeconds}s); depending on the incoming data rate, more than the configured {unit} limit ({Configuration.ModeParameter}) may remain until a blob closes.",
                storage.StorageGuid, Key, "", ResolveTargetDisplay(storage));
        }

        /// <summary>
        /// Takes and zeroes the pending cutoff under the lock before any other check. A negative
        /// acknowledgement, a disconnected store or an empty scope therefore drops the batch, and
        /// the next Prune queues a fresh cutoff. A confirmed batch always runs with publishing on.
        /// </summary>
        internal long ConfirmBatch(DataStore storage, ICleanupPublisher publisher, IReadOnlyCollection<long> activeRecords, bool acknowledged = true)
        {
            LastPruneHadChanges = false;
            _lastPruneDeletedRecordIDs.Clear();
            _lastPruneChangedRecordIDs.Clear();
            long batchCutoff;
            lock (_stateLock)
            {
                batchCutoff = _pendingBatchCutoff;
                _pendingBatchCutoff = 0;
            }

            if (batchCutoff <= 0)
            {
                return StartTimestamp;
            }

            if (!acknowledged)
            {
                return StartTimestamp;
            }

            if (storage == null || storage.StorageStatus != eStorageStatus.Connected)
            {
                return StartTimestamp;
            }

            List<RecordInfo> records = GetScopedRecords(storage);
            if (records.Count == 0)
            {
                return StartTimestamp;
            }

            // The observation history is refreshed here too, so records created while the batch
            // waited are not mistaken for previously seen ones.
            HashSet<long> firstObservationIDs = MarkRecordsObserved(records);
            return RunTimePrunePass(storage, publisher, batchCutoff, records, activeRecords, publish: true, out _, firstObservationIDs);
        }

        /// <summary>
        /// ModeParameter is the number of samples to keep across all non-retained scoped records
        /// together. A first loop counts the samples and a second loop deletes the oldest ones,
        /// record by record. Retained records are never counted or pruned but still bound the new
        /// start.
        /// </summary>
        private long RunSampleCntPass(DataStore storage, List<RecordInfo> records, IReadOnlyCollection<long> activeRecords, HashSet<long> firstObservationIDs)
        {
            long targetKeepCount = Configuration.ModeParameter;
            if (targetKeepCount <= 0)
            {
                return StartTimestamp;
            }

            var retainSet = new HashSet<long>(Configuration.RetainRecords ?? new List<long>());
            var activeSet = activeRecords != null ? new HashSet<long>(activeRecords) : new HashSet<long>();

            // Records are processed oldest-first.
            records.Sort((a, b) => a.StartTimestampTicks.CompareTo(b.StartTimestampTicks));

            long totalSamples = 0;
            var sampleCounts = new Dictionary<long, long>();
            foreach (RecordInfo record in records)
            {
                if (retainSet.Contains(record.RecordID))
                {
                    continue;
                }
                // Records with a non-positive timestamp are counted as 0 without being opened.
                if (record.StartTimestampTicks <= 0 || record.EndTimestampTicks <= 0)
                {
                    sampleCounts[record.RecordID] = 0;
                    continue;
                }

                DataStorageItem countItem = SafeInitializeExistingStorageItem(storage, record);
                // A record that cannot be opened counts as 0 samples, so it neither raises the
                // excess nor receives deletions.
                long count = countItem?.GetSampleCount() ?? 0;
                sampleCounts[record.RecordID] = count;
                totalSamples += count;
            }

            // Example: oldest-first counts 100, 300, 200 with a keep count of 250 give an excess
            // of 350. The first record loses 100, the second loses 250, and the third is
            // untouched. A negative excess deletes nothing.
            long remaining = totalSamples - targetKeepCount;
            long newStart = 0;

            foreach (RecordInfo record in records)
            {
                if (retainSet.Contains(record.RecordID))
                {
                    if (record.StartTimestampTicks > 0 && (newStart == 0 || record.StartTimestampTicks < newStart))
                    {
                        newStart = record.StartTimestampTicks;
                    }
                    continue;
                }

                bool firstObservation = firstObservationIDs.Contains(record.RecordID);
                if (record.StartTimestampTicks <= 0 || record.EndTimestampTicks <= 0)
                {
                    // An empty record is deleted only if it is not in the initial timestamp state,
                    // was seen in an earlier pass and is not active.
                    bool isUninitialized = record.StartTimestampTicks == RecordInfo.TimestampInit && record.EndTimestampTicks == RecordInfo.TimestampInit;
                    if (!isUninitialized && !firstObservation && !activeSet.Contains(record.RecordID))
                    {
                        if (SafeDeleteRecord(storage, record))
                        {
                            LastPruneHadChanges = true;
                            _lastPruneDeletedRecordIDs.Add(record.RecordID);
                        }
                    }
                    continue;
                }

                long recordCount;
                bool hasCount = sampleCounts.TryGetValue(record.RecordID, out recordCount);
                // Once the excess is used up, or no count was recorded, the record is kept whole
                // and only contributes its start.
                if (remaining > 0 && hasCount && recordCount > 0)
                {
                    long deleteCount = Math.Min(remaining, recordCount);
                    // PruneRecordSamples returns 0 for a record it deleted, so that record does
                    // not affect the new start.
                    long resultingStart = PruneRecordSamples(storage, record, deleteCount, activeSet.Contains(record.RecordID));
                    remaining -= deleteCount;
                    if (resultingStart > 0 && (newStart == 0 || resultingStart < newStart))
                    {
                        newStart = resultingStart;
                    }
                    continue;
                }

                if (newStart == 0 || record.StartTimestampTicks < newStart)
                {
                    newStart = record.StartTimestampTicks;
                }
            }

            // A new start of 0 means no remaining data bounded it, and the previous StartTimestamp
            // is kept.
            lock (_stateLock)
            {
                if (newStart > 0)
                {
                    StartTimestamp = newStart;
                }
            }

            return StartTimestamp;
        }

        /// <summary>
        /// Returns the record's start after deleting deleteCount oldest samples. It returns the
        /// original start if the record cannot be opened or the delete throws, and 0 if the record
        /// was emptied, is inactive, and was deleted.
        /// </summary>
        private long PruneRecordSamples(DataStore storage, RecordInfo record, long deleteCount, bool isActive)
        {
            DataStorageItem item = SafeInitializeExistingStorageItem(storage, record);
            if (item == null)
            {
                return record.StartTimestampTicks;
            }

            try
            {
                item.DeleteOldestSamples(deleteCount, out _);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"sample prune of record {record.RecordID} failed: {DescribeException(ex)}",
                    storage.StorageGuid, Key, "");
                ASP_Logging.LogCleanupSpecificDebug(
                    $"sample prune of record {record.RecordID} failed",
                    storage.StorageGuid, Key, "", ex.ToString());
                return record.StartTimestampTicks;
            }

            long newStart = item.RecInfo_Status.StartTimestampTicks;
            long newEnd = item.RecInfo_Status.EndTimestampTicks;
            // After the delete, a non-positive start or end means the record no longer holds data.
            bool isEmptied = newStart <= 0 || newEnd <= 0;
            bool startTimestampChanged = isEmptied || newStart != record.StartTimestampTicks;
            if (startTimestampChanged)
            {
                LastPruneHadChanges = true;
            }

            // An active emptied record, or one whose delete failed, is kept and reported as
            // changed instead of deleted.
            if (isEmptied && !isActive && SafeDeleteRecord(storage, record))
            {
                _lastPruneDeletedRecordIDs.Add(record.RecordID);
                return 0;
            }

            if (startTimestampChanged)
            {
                _lastPruneChangedRecordIDs.Add(record.RecordID);
            }

            return newStart;
        }

        /// <summary>
        /// ModeParameter is a size limit in MB passed to DeleteDataDataBased for each record
        /// separately. This differs from the sample-count pass, which applies one total across
        /// records.
        /// </summary>
        private long RunDataBasedPass(DataStore storage, List<RecordInfo> records, IReadOnlyCollection<long> activeRecords, HashSet<long> firstObservationIDs)
        {
            long maxDataMb = Configuration.ModeParameter;
            if (maxDataMb <= 0)
            {
                return StartTimestamp;
            }

            var retainSet = new HashSet<long>(Configuration.RetainRecords ?? new List<long>());
            var activeSet = activeRecords != null ? new HashSet<long>(activeRecords) : new HashSet<long>();
            long newStart = 0;

            foreach (RecordInfo record in records)
            {
                if (retainSet.Contains(record.RecordID))
                {
                    if (record.StartTimestampTicks > 0 && (newStart == 0 || record.StartTimestampTicks < newStart))
                    {
                        newStart = record.StartTimestampTicks;
                    }
                    continue;
                }

                bool isUninitialized = record.StartTimestampTicks == RecordInfo.TimestampInit && record.EndTimestampTicks == RecordInfo.TimestampInit;
                bool firstObservation = firstObservationIDs.Contains(record.RecordID);
                // Empty records are skipped when uninitialized, first seen or active. Other empty
                // records still go through DeleteDataDataBased, so remainingFrom can confirm
                // emptiness before the record is deleted.
                if ((record.StartTimestampTicks <= 0 || record.EndTimestampTicks <= 0) && (isUninitialized || firstObservation || activeSet.Contains(record.RecordID)))
                {
                    continue;
                }

                DataStorageItem item = SafeInitializeExistingStorageItem(storage, record);
                if (item == null)
                {
                    continue;
                }

                long priorStart = record.StartTimestampTicks;
                DateTime remainingFrom = DateTime.MinValue;
                bool pruneFailed = false;
                try
                {
                    item.DeleteDataDataBased(maxDataMb, out remainingFrom);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogCleanupSpecificWarning(
                        $"data-based prune of record {record.RecordID} failed: {DescribeException(ex)}",
                        storage.StorageGuid, Key, "");
                    ASP_Logging.LogCleanupSpecificDebug(
                        $"data-based prune of record {record.RecordID} failed",
                        storage.StorageGuid, Key, "", ex.ToString());
                    pruneFailed = true;
                }

                // remainingFrom staying at DateTime.MinValue after a successful call means no data
                // remains; a failed call never counts as empty.
                bool remainingEmpty = !pruneFailed && remainingFrom == DateTime.MinValue;

                if (record.StartTimestampTicks <= 0 || record.EndTimestampTicks <= 0)
                {
                    if (remainingEmpty && !activeSet.Contains(record.RecordID))
                    {
                        if (SafeDeleteRecord(storage, record))
                        {
                            LastPruneHadChanges = true;
                            _lastPruneDeletedRecordIDs.Add(record.RecordID);
                        }
                    }
                    continue;
                }

                // Marks the item's status as emptied before its start timestamp is read for
                // resultingStart.
                if (remainingEmpty)
                {
                    item.RecInfo_Status.MarkEmptied_StatusUpdate();
                }
                // On failure the prior start is kept, so the record still bounds StartTimestamp.
                long resultingStart = pruneFailed ? priorStart : item.RecInfo_Status.StartTimestampTicks;

                if (remainingEmpty && !activeSet.Contains(record.RecordID))
                {
                    if (SafeDeleteRecord(storage, record))
                    {
                        LastPruneHadChanges = true;
                        _lastPruneDeletedRecordIDs.Add(record.RecordID);
                    }
                    continue;
                }

                // Only records whose start moved are reported as changed; deleted records were
                // reported above instead.
                if (resultingStart != priorStart)
                {
                    LastPruneHadChanges = true;
                    _lastPruneChangedRecordIDs.Add(record.RecordID);
                }

                if (resultingStart > 0 && (newStart == 0 || resultingStart < newStart))
                {
                    newStart = resultingStart;
                }
            }

            lock (_stateLock)
            {
                if (newStart > 0)
                {
                    StartTimestamp = newStart;
                }
            }

            return StartTimestamp;
        }

        /// <summary>
        /// Applies one cutoff to every non-retained record and keeps the smallest positive
        /// resulting start. anyDeletable reports whether any non-retained record had a positive
        /// start; both callers here discard it.
        /// </summary>
        private long RunTimePrunePass(DataStore storage, ICleanupPublisher publisher, long cutoff, List<RecordInfo> records, IReadOnlyCollection<long> activeRecords, bool publish, out bool anyDeletable, HashSet<long> firstObservationIDs)
        {
            anyDeletable = false;
            long newStart = 0;
            var retainSet = new HashSet<long>(Configuration.RetainRecords ?? new List<long>());
            var activeSet = activeRecords != null ? new HashSet<long>(activeRecords) : new HashSet<long>();

            foreach (RecordInfo record in records)
            {
                if (retainSet.Contains(record.RecordID))
                {
                    if (record.StartTimestampTicks > 0 && (newStart == 0 || record.StartTimestampTicks < newStart))
                    {
                        newStart = record.StartTimestampTicks;
                    }
                    continue;
                }

                if (record.StartTimestampTicks > 0)
                {
                    anyDeletable = true;
                }

                long resultingStart = PruneRecordTime(storage, publisher, record, cutoff, activeSet.Contains(record.RecordID), publish, firstObservationIDs.Contains(record.RecordID));
                if (resultingStart > 0 && (newStart == 0 || resultingStart < newStart))
                {
                    newStart = resultingStart;
                }
            }

            lock (_stateLock)
            {
                if (newStart > 0)
                {
                    StartTimestamp = newStart;
                }
            }

            return StartTimestamp;
        }

        /// <summary>
        /// Prunes one non-retained record for a time-based (or batch-confirmed) pass: optionally
        /// publishes the aged window first, deletes data older than <paramref name="cutoff"/> and
        /// removes the record once it is emptied and no longer active.
        /// </summary>
        private long PruneRecordTime(DataStore storage, ICleanupPublisher publisher, RecordInfo record, long cutoff, bool isActive, bool publish, bool firstObservation)
        {
            // A record is treated as emptied when either timestamp is not positive.
            bool isEmptied = record.StartTimestampTicks <= 0 || record.EndTimestampTicks <= 0;
            bool isUninitialized = record.StartTimestampTicks == RecordInfo.TimestampInit && record.EndTimestampTicks == RecordInfo.TimestampInit;
            // Empty records that are uninitialized, first seen or still active are left alone,
            // since they may still receive data.
            if (isEmptied && (isUninitialized || firstObservation || isActive))
            {
                return record.StartTimestampTicks;
            }

            // A record that starts at or after the cutoff has nothing old enough to remove.
            if (!isEmptied && record.StartTimestampTicks >= cutoff)
            {
                return record.StartTimestampTicks;
            }

            // The window from the record's start to the cutoff is published before deleting. A
            // failed publish keeps the data, so nothing is deleted unpublished. Emptied records
            // have nothing to publish and skip this step.
            if (publish && publisher != null && !isEmptied && !publisher.PublishWindow(Key, Configuration.ResultTopic, Configuration.ConnSettings, record, record.StartTimestampTicks, cutoff))
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"publish of record {record.RecordID} failed; keeping data until next pass.",
                    storage.StorageGuid, Key, "");
                return record.StartTimestampTicks;
            }

            DataStorageItem item = SafeInitializeExistingStorageItem(storage, record);
            if (item == null)
            {
                return record.StartTimestampTicks;
            }

            DateTime remainingFrom;
            try
            {
                item.DeleteDataTimeBased(cutoff, out remainingFrom);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"prune of record {record.RecordID} failed: {DescribeException(ex)}",
                    storage.StorageGuid, Key, "");
                ASP_Logging.LogCleanupSpecificDebug(
                    $"prune of record {record.RecordID} failed",
                    storage.StorageGuid, Key, "", ex.ToString());
                return record.StartTimestampTicks;
            }

            // remainingFrom equal to DateTime.MinValue means the store reports no data left after
            // the delete.
            bool remainingEmpty = remainingFrom == DateTime.MinValue;

            // A time-based delete removes only data before the cutoff, so an emptiness report for
            // a record whose known end lies after the cutoff is overridden, and the record is
            // kept.
            if (remainingEmpty && record.EndTimestampTicks > cutoff)
            {
                TwinCAT.Analytics.StorageProvider.Logger.ASP_Logging.LogCleanupSpecificWarning(
                    $"record {record.RecordID} was reported fully emptied by a time-based prune, but its known End ({record.EndTimestampTicks}) is after the cutoff ({cutoff}) - this should be impossible for a time-based delete. Treating this as a store read-back error and keeping the data instead of deleting it.",
                    storage.StorageGuid, Key, "", ResolveTargetDisplay(storage));

                remainingEmpty = false;
            }

            // A record that was already empty is deleted only when the store confirms it is empty
            // and it is not active; it is never listed as changed.
            if (isEmptied)
            {
                if (remainingEmpty && !isActive && SafeDeleteRecord(storage, record))
                {
                    LastPruneHadChanges = true;
                    _lastPruneDeletedRecordIDs.Add(record.RecordID);
                    return 0;
                }
                return record.StartTimestampTicks;
            }

            if (remainingEmpty)
            {
                item.RecInfo_Status.MarkEmptied_StatusUpdate();
            }
            long resultingStart = item.RecInfo_Status.StartTimestampTicks;
            // A changed start or a full emptying both count as a change for LastPruneHadChanges.
            bool timRelChanged = remainingEmpty || resultingStart != record.StartTimestampTicks;
            if (timRelChanged)
            {
                LastPruneHadChanges = true;
            }

            // Returning 0 keeps a deleted record from bounding the new StartTimestamp; an active
            // emptied record stays and is listed as changed.
            if (remainingEmpty && !isActive && SafeDeleteRecord(storage, record))
            {
                _lastPruneDeletedRecordIDs.Add(record.RecordID);
                return 0;
            }

            if (timRelChanged)
            {
                _lastPruneChangedRecordIDs.Add(record.RecordID);
            }

            return resultingStart;
        }

        /// <summary>
        /// Describes an exception together with its whole inner-exception chain
        /// ("OuterException -> InnerException: ...").
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            // Example result: "InvalidOperationException: outer -> IOException: inner", listing
            // the outermost exception first.
            string chain = string.Empty;
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                chain += (chain.Length == 0 ? string.Empty : " -> ") + current.GetType().Name + ": " + current.Message;
            }
            return chain;
        }
    }
}
