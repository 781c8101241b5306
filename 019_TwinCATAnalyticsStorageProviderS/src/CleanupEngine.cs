/*
 * Runs a set of cleanup instances for one storage, each keyed by a Guid and driven by its own
 * System.Threading.Timer. An instance counts as running exactly when its key is in the timer map.
 * Configure creates or reconfigures an instance without scheduling it. Start arms a timer whose
 * callback prunes, checks the lifetime cut-off and checks whether the coupled record is still
 * active. Stop and Delete tear the timer down and release the key at the optional publisher.
 * Snapshots of active records and recordings are swapped in from outside, and each state change is
 * raised through DescriptionChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Enum;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    /// <summary>
    /// Owns all <see cref="CleanupInstance"/>s of exactly one storage. Each instance runs its own
    /// <see cref="Timer"/> so distinct instances can have distinct check intervals.
    /// </summary>
    internal sealed class CleanupEngine : IDisposable
    {
        /// <summary>
        /// Raised synchronously on whichever thread caused the change, including timer threads, so
        /// a slow or throwing handler delays or aborts that step. Delete raises it with null
        /// description and info, which subscribers must read as removal.
        /// </summary>
        internal event EventHandler<(System.Guid key, TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo internalInfo)> DescriptionChanged;

        /// <summary>
        /// Invoked on every use rather than cached, so each step sees the current store; it may
        /// return null, and callers that need only the StorageGuid fall back to Guid.Empty.
        /// </summary>
        private readonly Func<DataStore> _storageAccessor;
        /// <summary>
        /// Presence of a key here is the single running flag used by IsRunning, ToStatus and the
        /// validator, so any path that stops an instance must remove its timer.
        /// </summary>
        private readonly ConcurrentDictionary<System.Guid, Timer> _timers = new ConcurrentDictionary<System.Guid, Timer>();
        private readonly ConcurrentDictionary<System.Guid, CleanupInstance> _instances = new ConcurrentDictionary<System.Guid, CleanupInstance>();
        private readonly ICleanupPublisher _publisher;
        /// <summary>
        /// Replaced wholesale, never mutated here, and normalized to empty on null, so timer
        /// callbacks and ConfirmBatch read a complete snapshot without locking.
        /// </summary>
        private volatile IReadOnlyCollection<long> _activeRecords = Array.Empty<long>();
        private volatile IReadOnlyCollection<long> _availableRecordings = Array.Empty<long>();
        /// <summary>
        /// Plain flag that makes a second Dispose call a no-op.
        /// </summary>
        private bool _disposed;

        internal CleanupEngine(Func<DataStore> storageAccessor, ICleanupPublisher publisher = null)
        {
            // The publisher may be null, which is why every publisher call below uses the
            // null-conditional operator.
            _storageAccessor = storageAccessor ?? throw new ArgumentNullException(nameof(storageAccessor));
            _publisher = publisher;
        }


        // ============================================================ public-ish operations

        /// <summary>Brings an instance into existence (or reconfigures an existing one) without starting it. Immutable fields are validated first.</summary>
        internal void Configure(CleanupSettings settings)
        {
            // A rejected change leaves the instance untouched and raises no event; the validator
            // has already logged the reason.
            if (!ValidateImmutableFields(settings))
            {
                return;
            }

            // Evaluated before the upsert and used only to choose the verb for the log line.
            bool isNew = !_instances.ContainsKey(settings.CleanupKey);
            // An existing instance is updated in place, with the current store, and kept as the
            // same object, so a timer already keyed by this Guid keeps driving it.
            CleanupInstance instance = _instances.AddOrUpdate(
                settings.CleanupKey,
                key => new CleanupInstance(settings),
                (key, existing) =>
                {
                    existing.Apply(settings, _storageAccessor());
                    return existing;
                });

            // Configure neither starts nor stops anything, so reconfiguring a running instance
            // still reports Running.
            CleanupInstanceStatus status = ToStatus(_timers.ContainsKey(settings.CleanupKey));
            LogInstanceInfo(settings.CleanupKey, instance, isNew ? "created" : "reconfigured");
            // False because no prune pass produced this event; only pass or confirmation results
            // pass true.
            DescriptionChanged?.Invoke(this, (settings.CleanupKey, instance.BuildDesc(status), instance.BuildInternalInfo(false)));
        }

        /// <summary>Creates-if-missing and starts pruning: an immediate pass, then periodic passes until stopped. Immutable fields are validated first.
        /// If the instance is unknown or its configuration differs, it is (re)configured before starting.</summary>
        internal void Start(CleanupSettings settings)
        {
            if (!ValidateImmutableFields(settings))
            {
                return;
            }

            // Reconfigures only for an unknown key or changed settings, so repeating Start with
            // identical settings skips the Configure event and goes straight to rescheduling.
            if (!_instances.TryGetValue(settings.CleanupKey, out var existing) || !existing.Configuration.HasSameConfiguration(settings))
            {
                Configure(settings);
            }

            // The indexer is safe here because the instance either existed or was just added by
            // Configure.
            CleanupInstance instance = _instances[settings.CleanupKey];
            instance.MarkStarted();
            // Created disarmed, with the key as callback state so OnTimer can find its instance;
            // an already running instance reuses its timer.
            Timer timer = _timers.GetOrAdd(settings.CleanupKey, key => new Timer(OnTimer, settings.CleanupKey, Timeout.Infinite, Timeout.Infinite));
            // Due time 0 triggers an immediate pass followed by one every CheckIntervalMs; on a
            // running instance this restarts the schedule.
            timer.Change(0, instance.CheckIntervalMs);
            LogInstanceInfo(settings.CleanupKey, instance, "started");
            DescriptionChanged?.Invoke(this, (settings.CleanupKey, instance.BuildDesc(CleanupInstanceStatus.Running), instance.BuildInternalInfo(false)));
        }

        /// <summary>Applies a content update to an existing instance. Reschedules the timer if the instance is running.</summary>
        internal void Update(CleanupSettingsUpdate update)
        {
            // Update never creates an instance; an unknown key only logs a warning.
            if (!_instances.TryGetValue(update.CleanupKey, out var instance))
            {
                ASP_Logging.LogCleanupSpecificWarning("update requested for an unknown cleanup instance; ignored.", _storageAccessor()?.StorageGuid ?? System.Guid.Empty, update.CleanupKey);
                return;
            }

            instance.ApplyUpdate(update, _storageAccessor());
            // Only a running instance is rescheduled, with an immediate pass at the possibly
            // changed interval; a stopped one just keeps the new content for its next Start.
            if (_timers.TryGetValue(update.CleanupKey, out var timer))
            {
                timer.Change(0, instance.CheckIntervalMs);
            }

            CleanupInstanceStatus status = ToStatus(_timers.ContainsKey(update.CleanupKey));
            LogInstanceInfo(update.CleanupKey, instance, "updated");
            DescriptionChanged?.Invoke(this, (update.CleanupKey, instance.BuildDesc(status), instance.BuildInternalInfo(false)));
        }

        /// <summary>Stops pruning but keeps the configuration (re-startable). Idempotent. Releases the instance at the publisher.</summary>
        internal void Stop(Guid key)
        {
            if (!_instances.TryGetValue(key, out var instance))
            {
                // unknown instance: still reclaim any stale timer, never surface an error
                if (_timers.TryRemove(key, out var stray))
                {
                    DisposeTimerAndWait(stray);
                }
                return;
            }
            // A false result makes the call return early, with no timer, publisher or event work,
            // which keeps repeated Stop calls harmless.
            if (!instance.MarkStopped())
            {
                return;
            }

            if (_timers.TryRemove(key, out var timer))
            {
                // Blocks until in-flight callbacks finish, so no prune pass runs after Stop
                // returns; for that reason it is never used from inside OnTimer.
                DisposeTimerAndWait(timer);
            }
            _publisher?.Release(key);

            LogInstanceInfo(key, instance, "stopped");
            DescriptionChanged?.Invoke(this, (key, instance.BuildDesc(CleanupInstanceStatus.Stopped), instance.BuildInternalInfo(false)));
        }

        /// <summary>Forgets an instance entirely (does not delete already deleted data). Returns true if it existed. A running instance is stopped first.</summary>
        internal bool Delete(Guid key)
        {
            if (!_instances.TryGetValue(key, out var instance))
            {
                ASP_Logging.LogCleanupSpecificWarning("delete requested for an unknown cleanup instance; ignored.", _storageAccessor()?.StorageGuid ?? System.Guid.Empty, key);
                return false;
            }
            // A running instance goes through Stop first, so subscribers see a Stopped event
            // before the removal event, and Release is called by both Stop and Delete.
            if (_timers.ContainsKey(key))
            {
                Stop(key);
            }

            _instances.TryRemove(key, out _);
            // Catches a timer that outlived Stop, for instance when MarkStopped returned false; it
            // is disposed without waiting.
            if (_timers.TryRemove(key, out var timer))
            {
                timer.Dispose();
            }
            _publisher?.Release(key);

            LogInstanceInfo(key, instance, "deleted");
            // Null description and info signal that the instance is gone.
            DescriptionChanged?.Invoke(this, (key, null, null));
            return true;
        }

        /// <summary>Acknowledges the completed processing of the instance's currently announced batch
        /// (no-op for an unknown instance) and republishes the instance's description.</summary>
        internal void ConfirmBatch(Guid key, bool acknowledged = true)
        {
            // Unlike Update and Delete, an unknown key is ignored silently here.
            if (!_instances.TryGetValue(key, out var instance))
            {
                return;
            }

            try
            {
                // Uses the latest active-records snapshot pushed through SetActiveRecords.
                instance.ConfirmBatch(_storageAccessor(), _publisher, _activeRecords, acknowledged);
                CleanupInstanceStatus status = ToStatus(_timers.ContainsKey(key));
                // Internal info carries whether the confirmed batch changed anything.
                DescriptionChanged?.Invoke(this, (key, instance.BuildDesc(status), instance.BuildInternalInfo(instance.LastPruneHadChanges)));
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, and no description is published for that
                // confirmation.
                LogInstanceWarning(key, instance, "batch acknowledgement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pushes the storage side's active-record snapshot and re-checks every instance's target availability.
        /// </summary>
        internal void SetActiveRecords(IReadOnlyCollection<long> activeRecords)
        {
            _activeRecords = activeRecords ?? Array.Empty<long>();

            DataStore store = _storageAccessor();
            // Enumerating a ConcurrentDictionary tolerates concurrent adds and removes; an
            // instance changed during the loop may or may not be visited.
            foreach (KeyValuePair<System.Guid, CleanupInstance> pair in _instances)
            {
                System.Guid key = pair.Key;
                CleanupInstance instance = pair.Value;
                try
                {
                    instance.CheckTargetAvailabilityViaActiveRecords(_activeRecords, store != null ? store.StorageGuid : System.Guid.Empty);
                    // Publishes only on a target-status transition, so pushing the same snapshot
                    // again raises no events.
                    if (instance.LastTargetStatusChanged)
                    {
                        DescriptionChanged?.Invoke(this, (key, instance.BuildDesc(ToStatus(_timers.ContainsKey(key))), instance.BuildInternalInfo(false)));
                    }
                }
                catch (Exception ex)
                {
                    // The per-instance catch keeps one failing check from skipping the remaining
                    // instances.
                    LogInstanceWarning(key, instance, "active-records-based target check failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Pushes the storage side's recording-id snapshot and re-checks target availability of every instance: see <see cref="CleanupInstance.CheckTargetAvailabilityViaAvailableRecordings"/>.
        /// </summary>
        internal void SetAvailableRecordings(IReadOnlyCollection<long> availableRecordings)
        {
            // Null is normalized to empty, like the active-records snapshot.
            _availableRecordings = availableRecordings ?? Array.Empty<long>();

            DataStore store = _storageAccessor();
            foreach (KeyValuePair<System.Guid, CleanupInstance> pair in _instances)
            {
                System.Guid key = pair.Key;
                CleanupInstance instance = pair.Value;
                try
                {
                    // Same loop as SetActiveRecords but checks targets against recording ids; only
                    // a status transition is published.
                    instance.CheckTargetAvailabilityViaAvailableRecordings(_availableRecordings, store != null ? store.StorageGuid : System.Guid.Empty);
                    if (instance.LastTargetStatusChanged)
                    {
                        DescriptionChanged?.Invoke(this, (key, instance.BuildDesc(ToStatus(_timers.ContainsKey(key))), instance.BuildInternalInfo(false)));
                    }
                }
                catch (Exception ex)
                {
                    LogInstanceWarning(key, instance, "available-recordings-based target check failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reports the instance's current configuration; an unknown key yields false and null.
        /// </summary>
        internal bool TryGetSettings(Guid key, out CleanupSettings settings)
        {
            if (_instances.TryGetValue(key, out CleanupInstance instance))
            {
                settings = instance.Configuration;
                return true;
            }

            settings = null;
            return false;
        }

        /// <summary>
        /// Running is defined by timer presence, not by the instance's own started or stopped
        /// flags.
        /// </summary>
        internal bool IsRunning(Guid key) => _timers.ContainsKey(key);

        private static CleanupInstanceStatus ToStatus(bool running) => running ? CleanupInstanceStatus.Running : CleanupInstanceStatus.Stopped;


        // ============================================================ logging helpers

        /// <summary>Logs per-instance info for instance state transitions.</summary>
        private void LogInstanceInfo(Guid key, CleanupInstance inst, string message)
        {
            // Both logging helpers prefix with the instance word and append scope, target and
            // mode; the storage name is always passed empty.
            CleanupSettings c = inst.Configuration;
            DataStore store = _storageAccessor();
            ASP_Logging.LogCleanupSpecificInfo(
                $"{inst.InstanceWord} instance {message} (Scope={c.Scope}, TargetID={c.TargetID}, Mode={c.Mode}).",
                store != null ? store.StorageGuid : System.Guid.Empty,
                key, storageName: "",
                targetDisplay: inst.ResolveTargetDisplay(store));
        }

        private void LogInstanceWarning(Guid key, CleanupInstance inst, string message)
        {
            CleanupSettings c = inst.Configuration;
            DataStore store = _storageAccessor();
            ASP_Logging.LogCleanupSpecificWarning(
                $"{inst.InstanceWord} instance {message} (Scope={c.Scope}, TargetID={c.TargetID}, Mode={c.Mode}).",
                store != null ? store.StorageGuid : System.Guid.Empty,
                key, storageName: "",
                targetDisplay: inst.ResolveTargetDisplay(store));
        }


        // ============================================================ validation

        /// <summary>Scope and TargetID of an existing instance must not change; a Recording-scope instance may however
        /// be retargeted while it is <i>stopped</i>. Mode must not change while the instance is <i>running</i>. A rejected change is logged as an error rather than applied silently.</summary>
        private bool ValidateImmutableFields(CleanupSettings settings)
        {
            // A key with no instance yet accepts any settings.
            if (!_instances.TryGetValue(settings.CleanupKey, out CleanupInstance existing))
            {
                return true;
            }

            CleanupSettings current = existing.Configuration;
            bool running = _timers.ContainsKey(settings.CleanupKey);
            bool scopeOk = current.Scope == settings.Scope;
            bool targetOk = current.TargetID == settings.TargetID;
            // Recording-scope target reassignment is allowed while the instance is stopped (the user picks any recording)
            bool recordingRetargetWhileStopped = scopeOk
                && !running
                && current.Scope == CleanupScope.Recording;
            bool modeOk = current.Mode == settings.Mode;

            // Example: a stopped Recording instance with a new TargetID and new Mode passes; the
            // same request while running fails on the target; any instance with a changed Scope
            // always fails.
            if ((scopeOk && (targetOk || recordingRetargetWhileStopped)) && (modeOk || !running))
            {
                return true;
            }
            // Scope or target problems take precedence over mode. A Recording-scope target change
            // while running gets the stop-first message, other scope or target changes get the
            // immutability message, and the rest are mode changes on a running instance.
            string reason = !scopeOk || (!targetOk && !recordingRetargetWhileStopped)
                ? (scopeOk && current.Scope == CleanupScope.Recording
                    ? $"Configure/Start rejected: TargetID of a Recording-scope instance can only be reassigned while it is stopped (existing: Scope={current.Scope}, TargetID={current.TargetID}; requested: TargetID={settings.TargetID}). Stop the instance first to change the target."
                    : $"Configure/Start rejected: Scope/TargetID(Storagespecific) are immutable once set for a Record-scope instance (existing: Scope={current.Scope}, TargetID={current.TargetID}; requested: Scope={settings.Scope}, TargetID={settings.TargetID}). Stop the instance and start a new one to change the target.")
                : $"Configure/Start rejected: Mode is immutable while the instance is running (existing: Mode={current.Mode}; requested: Mode={settings.Mode}). Stop the instance first to change the cleanup type.";
            ASP_Logging.LogCleanupSpecificError(
                reason,
                _storageAccessor()?.StorageGuid ?? System.Guid.Empty,
                settings.CleanupKey,
                storageName: "",
                stack: "",
                targetDisplay: existing.ResolveTargetDisplay(_storageAccessor()));
            return false;
        }


        // ============================================================ timer pass

        private void OnTimer(object state)
        {
            // The state is the key supplied when the timer was created in Start.
            System.Guid key = (System.Guid)state;
            // A callback already queued when Delete removed the instance finds nothing and
            // returns.
            if (!_instances.TryGetValue(key, out CleanupInstance instance))
            {
                return;
            }
            try
            {
                // liveness watchdog: the configured lifetime (minutes) is a hard safety cut-off
                if (!instance.IsStopped && instance.IsLifetimeExpired)
                {
                    // Logs why the instance stops before StopFromTimer ends its schedule.
                    LogInstanceWarning(key, instance, $"lifetime safety cut-off of {instance.Configuration.Lifetime} minute(s) elapsed; stopping automatically");
                    StopFromTimer(key);
                    return;
                }

                // record-lifetime sentinel: once the coupled record is no longer active, the instance is stopped and removed
                if (!instance.IsStopped && instance.HandleRecordActivityTransition(_activeRecords))
                {
                    LogInstanceInfo(key, instance, "coupled record is no longer active; stopping and removing (Record-scope instance cannot be restarted)");
                    StopFromTimer(key);
                    // StopFromTimer already removed the timer, so Delete skips its own Stop and
                    // only forgets the instance, releases it and raises the removal event.
                    Delete(key);
                    return;
                }

                // Example: StartTimestamp 100 before the pass and Prune returning 150 counts as a
                // change even if LastPruneHadChanges is false; a failed pass keeps after at 100.
                long before = instance.StartTimestamp;
                long after = before;
                bool pruneFailed = false;
                try
                {
                    after = instance.Prune(_storageAccessor(), _publisher, _activeRecords);
                }
                catch (Exception ex)
                {
                    pruneFailed = true;
                    LogInstanceWarning(key, instance, "prune pass failed: " + ex.Message);
                }

                // publish only when the pass succeeded and actually changed something
                bool shouldPublish = !pruneFailed && (before != after || instance.LastPruneHadChanges);

                // a target-presence transition is published on its own, with an empty info companion unless the pass itself is published
                if (shouldPublish || instance.LastTargetStatusChanged)
                {
                    // When only the target status changed, shouldPublish is false and the info
                    // carries no pass result.
                    DescriptionChanged?.Invoke(this, (key, instance.BuildDesc(CleanupInstanceStatus.Running), instance.BuildInternalInfo(shouldPublish)));
                }
            }
            catch (Exception ex)
            {
                // The outer catch also covers the watchdog, the record-activity check and
                // exceptions from event handlers, so no exception escapes the timer thread.
                LogInstanceWarning(key, instance, "prune pass failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Removing and disposing the timer first means Stop finds no timer and skips its blocking
        /// wait, yet still marks the instance stopped, releases it and raises the Stopped event.
        /// </summary>
        private void StopFromTimer(Guid key)
        {
            // waiting for the timer's callbacks from inside its own callback would never return
            if (_timers.TryRemove(key, out var own))
            {
                own.Dispose();
            }
            Stop(key);
        }

        private static void DisposeTimerAndWait(Timer timer)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // Dispose(WaitHandle) signals once all queued callbacks have completed; WaitOne
                // blocks the caller until then.
                timer.Dispose(done);
                done.WaitOne();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Keys are copied to arrays first because Stop and Delete remove entries from the maps
            // being enumerated.
            foreach (Guid key in _timers.Keys.ToArray())
            {
                Stop(key);
            }
            foreach (Guid key in _instances.Keys.ToArray())
            {
                // Every remaining instance, running or not, is deleted, so subscribers receive a
                // removal event for each.
                Delete(key);
            }
        }
    }
}
