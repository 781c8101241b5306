/*
 * Runs cleanup instances inside a slave process. Commands from the internal communication are
 * turned into cleanup settings and handed to a cleanup engine. The engine's description changes
 * are sent back over the same communication. On start, settings persisted in a store keyed by the
 * storage GUID are replayed into the engine, started or only configured depending on their
 * AutoStart flag. The store is then watched, so externally added, changed or deleted files feed
 * the same engine. After each configure, start or update command, the settings the engine now
 * holds are written back to the store, and a delete the engine accepts also removes the stored
 * entry.
 */
using System;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using static TwinCAT.Analytics.StorageProvider.Settings.ProviderSetting;


namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    /// <summary>
    /// Storage slave client for the Cleanup process. Each cleanup instance is described by a <see cref="CleanupSettings"/> and driven by a <see cref="CleanupEngine"/>,
    /// which is configured via the communication (<see cref="CleanupComm_Client"/>) and publishes via <see cref="CleanupMqttPublisher"/>.
    /// Persisted cleanup instances are loaded from the cleanup folder, which is watched at runtime: any changes done externally
    /// (added, modified or deleted settings files) are picked up and applied as if issued via the lifecycle commands.
    /// </summary>
    public class CleanupSlave_Client : BaseSlave_Client
    {
        /// <summary>
        /// Set either by ConfigureInternalComm_Specific or directly by the test constructor; it
        /// raises every command event handled below and receives the outgoing descriptions.
        /// </summary>
        private CleanupComm_Client _internalComm;
        /// <summary>
        /// Exists only between ProcessStartSpecific and ProcessStopSpecific; every handler tests
        /// it, so commands arriving outside that window are dropped. With the null-conditional
        /// calls, ToSettings is not even evaluated then.
        /// </summary>
        private CleanupEngine _engine;
        /// <summary>
        /// Same lifetime as the engine; null before start and after stop.
        /// </summary>
        private CleanupAutoStartStore _autoStartStore;
        /// <summary>
        /// Makes Dispose run its body only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The storage GUID arrives as text; Guid.Parse throws on null or malformed input, so
        /// construction fails before any communication exists.
        /// </summary>
        public CleanupSlave_Client(string storageGuid, CommunicationType communicationType, string commSettings, DebugLogmodes logMode)
            : base(communicationType, commSettings, logMode,
                   storageGuid: System.Guid.Parse(storageGuid))
        {
        }

        //for testing purpose
        internal CleanupSlave_Client(CleanupComm_Client mockComm, DebugLogmodes logMode = (DebugLogmodes)(uint.MaxValue))
            : base(logMode, false)
        {
            // The injected communication makes ConfigureInternalComm_Specific return early unless
            // reconfigure is requested; the default log mode has all bits set.
            _internalComm = mockComm;
        }

        protected override bool _WithStorage => true;

        protected override string SlaveTypeName => "Cleanup";

        protected override StorageUpdates CreateStorageUpdates()
        {
            return null;
        }

        protected override InternalCommunication_ClientBase InternalComm => _internalComm;

        /// <summary>
        /// Idempotent unless reconfigure is true: an existing communication is either kept
        /// unchanged or disposed and rebuilt.
        /// </summary>
        protected override void ConfigureInternalComm_Specific(CommunicationType communicationType, string commSettings, bool reconfigure = false)
        {
            if (_internalComm != null)
            {
                if (reconfigure)
                {
                    _internalComm.Dispose();
                    _internalComm = null;
                }
                else
                {
                    return; // Already configured
                }
            }

            // The communication is keyed by the storage GUID, so an empty GUID aborts setup with
            // an exception instead of creating it.
            if (StorageGuid == System.Guid.Empty)
            {
                throw new System.Exception("StorageGuid is default, skipping internal communication setup.");
            }

            // A null result from the factory becomes an InvalidOperationException, so after this
            // line _internalComm is non-null.
            _internalComm = CleanupComm_Client.GetCommunication(StorageGuid, _LogMode, communicationType)
                ?? throw new System.InvalidOperationException("Failed to create internal communication.");


            if (_internalComm != null)
            {
                _internalComm.InitializeCommunication(commSettings);
            }
        }

        protected override void SubscribeToInternalCommEvents_Specific()
        {
            // Wires the eight command and acknowledgement events to the handlers below; with no
            // communication there is nothing to subscribe.
            if (_internalComm == null) return;
            _internalComm.ConfigureCmdReceived += OnConfigureCmdReceived;
            _internalComm.StartCmdReceived += OnStartCmdReceived;
            _internalComm.UpdateCmdReceived += OnUpdateCmdReceived;
            _internalComm.StopCmdReceived += OnStopCmdReceived;
            _internalComm.DeleteCmdReceived += OnDeleteCmdReceived;
            _internalComm.AckReceived += OnAckReceived;
            _internalComm.ActiveRecordsCmdReceived += OnActiveRecordsCmdReceived;
            _internalComm.AvailableRecordingsCmdReceived += OnAvailableRecordingsCmdReceived;
        }

        protected override void UnsubscribeFromInternalCommEvents_Specific()
        {
            // Mirrors the subscription list; any handler added above must also be removed here, or
            // the communication keeps references to this client.
            if (_internalComm == null) return;
            _internalComm.ConfigureCmdReceived -= OnConfigureCmdReceived;
            _internalComm.StartCmdReceived -= OnStartCmdReceived;
            _internalComm.UpdateCmdReceived -= OnUpdateCmdReceived;
            _internalComm.StopCmdReceived -= OnStopCmdReceived;
            _internalComm.DeleteCmdReceived -= OnDeleteCmdReceived;
            _internalComm.AckReceived -= OnAckReceived;
            _internalComm.ActiveRecordsCmdReceived -= OnActiveRecordsCmdReceived;
            _internalComm.AvailableRecordingsCmdReceived -= OnAvailableRecordingsCmdReceived;
        }

        protected override void LogStartupParameters()
        {
            // Guid.Empty is passed as the cleanup key because the message concerns the whole
            // slave, not one instance.
            TwinCAT.Analytics.StorageProvider.Logger.ASP_Logging.LogCleanupSpecificDebug(
                $"Starting cleanup for {BuildStartupInfo()}",
                storageGuid: this.StorageGuid, cleanupGuid: Guid.Empty);
        }

        public override Task<bool> ProcessStartSpecific()
        {
            // Publisher and engine receive a delegate rather than the Storage value, so each call
            // reads the Storage property at the time of use.
            var publisher = new CleanupMqttPublisher(() => Storage);
            _engine = new CleanupEngine(() => Storage, publisher);
            // Subscribed before the persisted settings are replayed, so any description change
            // raised during the replay is already forwarded.
            _engine.DescriptionChanged += OnEngineDescriptionChanged;

            _autoStartStore = new CleanupAutoStartStore(StorageGuid);
            // Each persisted entry has its own try block, so one failing entry logs an error and
            // the remaining ones still load.
            foreach (var settings in _autoStartStore.LoadPersistedSettings())
            {
                try
                {
                    if (settings.AutoStart)
                    {
                        _engine.Start(settings);
                        ASP_Logging.LogCleanupSpecificInfo("AutoStart cleanup (re-)started.", StorageGuid, settings.CleanupKey);
                    }
                    else
                    {
                        _engine.Configure(settings);
                        ASP_Logging.LogCleanupSpecificInfo("Persisted cleanup (re-)provided (Stopped - AutoStart is disabled).", StorageGuid, settings.CleanupKey);
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogCleanupSpecificError($"Could not (re-)provide persisted cleanup: {ex.Message}", StorageGuid, settings.CleanupKey);
                }
            }

            // Handlers are attached before StartWatching and after the replay, so file events from
            // the watcher are handled from the moment watching begins.
            _autoStartStore.ExternalFileAddedOrChanged += OnExternalCleanupFileAddedOrChanged;
            _autoStartStore.ExternalFileDeleted += OnExternalCleanupFileDeleted;
            _autoStartStore.StartWatching();

            // Reports online even when some persisted entries failed; those failures appear only
            // in the log.
            SetStatusAndMessage(SlaveStatus.online, "Cleanup running");
            return Task.FromResult(true);
        }

        protected override Task ProcessStopSpecific()
        {
            // Fields are set to null so handlers that still fire afterwards find no engine or
            // store and return.
            if (_engine != null)
            {
                _engine.Dispose();
                _engine.DescriptionChanged -= OnEngineDescriptionChanged;
                _engine = null;
            }

            if (_autoStartStore != null)
            {
                _autoStartStore.ExternalFileAddedOrChanged -= OnExternalCleanupFileAddedOrChanged;
                _autoStartStore.ExternalFileDeleted -= OnExternalCleanupFileDeleted;
                _autoStartStore.Dispose();
                _autoStartStore = null;
            }
            return Task.CompletedTask;
        }

        #region Event handling of internal communication

        /// <summary>
        /// Configure, start and update share one pattern: convert the command, pass it to the
        /// engine, then persist the settings the engine now holds for that key.
        /// </summary>
        private void OnConfigureCmdReceived(object sender, CleanupCmdEventArgs e)
        {
            _engine?.Configure(ToSettings(e.Cmd, e.InternalInfo));
            // SyncAutoStart reads the settings back from the engine rather than from the command,
            // so the stored entry follows the engine; if the engine has no entry for the key,
            // nothing is written.
            SyncAutoStart(e.Cmd.CleanupKey);
        }

        private void OnStartCmdReceived(object sender, CleanupCmdEventArgs e)
        {
            _engine?.Start(ToSettings(e.Cmd, e.InternalInfo));
            SyncAutoStart(e.Cmd.CleanupKey);
        }

        private void OnUpdateCmdReceived(object sender, CleanupCmdEventArgs e)
        {
            // This path builds a CleanupSettingsUpdate, which carries no mode, scope or target ID,
            // so an update command cannot pass those to the engine.
            _engine?.Update(ToUpdateSettings(e.Cmd, e.InternalInfo));
            SyncAutoStart(e.Cmd.CleanupKey);
        }

        private void OnStopCmdReceived(object sender, CleanupStopEventArgs e)
        {
            // Stop does not touch the store, so a stopped instance's persisted entry stays as it
            // was.
            _engine?.Stop(e.CleanupKey);
        }

        private void OnDeleteCmdReceived(object sender, CleanupStopEventArgs e)
        {
            // The store entry is removed only when the engine reports a successful delete; a key
            // the engine refuses or does not know leaves the store untouched.
            if (_engine != null && _engine.Delete(e.CleanupKey))
            {
                _autoStartStore?.Delete(e.CleanupKey);
            }
        }

        private void OnAckReceived(object sender, CleanupAckEventArgs e)
        {
            // Both true and false acknowledgements are passed through to the engine with the
            // cleanup key.
            _engine?.ConfirmBatch(e.CleanupKey, e.Acknowledged);
        }

        private void OnActiveRecordsCmdReceived(object sender, CleanupActiveRecordsEventArgs e)
        {
            // The collection is handed to the engine unchanged; this client keeps no copy.
            _engine?.SetActiveRecords(e.ActiveRecords);
        }

        private void OnAvailableRecordingsCmdReceived(object sender, CleanupAvailableRecordingsEventArgs e)
        {
            _engine?.SetAvailableRecordings(e.AvailableRecordings);
        }

        private void OnEngineDescriptionChanged(object sender, (System.Guid CleanupKey, TcIoTAlySPCleanup_Desc Desc, CleanupInternalDescInfo InternalInfo) e)
        {
            // Relays each engine description change, keyed by cleanup GUID, to the communication;
            // dropped when the communication is null.
            _internalComm?.SendCleanupDescription(e.CleanupKey, e.Desc, e.InternalInfo);
        }

        /// <summary>
        /// Writes to the store only when store and engine both exist and the engine knows the key.
        /// </summary>
        private void SyncAutoStart(System.Guid cleanupKey)
        {
            if (_autoStartStore != null
                && _engine != null
                && _engine.TryGetSettings(cleanupKey, out var settings))
            {
                _autoStartStore.Sync(settings);
            }
        }

        private void OnExternalCleanupFileAddedOrChanged(object sender, CleanupSettings settings)
        {
            // File events arriving after stop are ignored.
            if (_engine == null) return;

            // Only Recording-scope cleanups may be persisted; reject (and remove) anything else.
            if (settings.Scope != CleanupScope.Recording)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    "Ignored a file added/changed in the persisted cleanup folder: only Recording-scope cleanups may be stored there. The file was deleted.",
                    this.StorageGuid, settings.CleanupKey);
                _autoStartStore?.Delete(settings.CleanupKey);
                return;
            }

            // A key the engine already knows is passed to Configure rather than Start, regardless
            // of its AutoStart flag.
            if (_engine.TryGetSettings(settings.CleanupKey, out _))
            {
                _engine.Configure(settings);
                ASP_Logging.LogCleanupSpecificWarning(
                    "A cleanup file was modified externally; its settings were reloaded from disk.",
                    this.StorageGuid, settings.CleanupKey);
                return;
            }

            // A new key follows the same rule as the startup replay: AutoStart chooses between
            // Start and Configure. No SyncAutoStart runs here, so the file is not rewritten.
            if (settings.AutoStart)
            {
                _engine.Start(settings);
            }
            else
            {
                _engine.Configure(settings);
            }

            ASP_Logging.LogCleanupSpecificInfo(
                "A new cleanup definition was detected in the persisted cleanup folder; it was loaded and is now provided.",
                this.StorageGuid, settings.CleanupKey);
        }

        private void OnExternalCleanupFileDeleted(object sender, System.Guid cleanupKey)
        {
            // File events arriving after stop are ignored.
            if (_engine == null) return;

            if (!_engine.TryGetSettings(cleanupKey, out var settings))
            {
                // Unknown key: most likely a file we just removed ourselves on instance deletion.
                ASP_Logging.LogCleanupSpecificInfo(
                    "A cleanup file was removed from the persisted cleanup folder (no matching instance); it stays deleted.",
                    this.StorageGuid, cleanupKey);
                return;
            }

            // A running instance takes precedence over the deletion; only a stopped instance
            // follows its file.
            if (_engine.IsRunning(cleanupKey))
            {
                // Recreate the file from the active settings.
                _autoStartStore?.Sync(settings);
                ASP_Logging.LogCleanupSpecificWarning(
                    "A cleanup file was deleted externally while its cleanup instance is still running; the file was recreated. Stop and delete the cleanup instance instead to remove it permanently.",
                    this.StorageGuid, cleanupKey);
                return;
            }

            // For a stopped instance the engine entry is deleted and the store is also told to
            // delete the key, keeping both sides consistent.
            _engine.Delete(cleanupKey);
            _autoStartStore?.Delete(cleanupKey);
            ASP_Logging.LogCleanupSpecificWarning(
                "A cleanup file was deleted externally for a stopped cleanup instance; the instance was deleted as well.",
                this.StorageGuid, cleanupKey);
        }

        #endregion

        /// <summary>
        /// Builds full settings: publish mode, result topic and connection string come from
        /// internalInfo, everything else from cmd, plus the alias resolved from the connection
        /// string.
        /// </summary>
        private CleanupSettings ToSettings(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            // Logged only and not rejected; the settings are still built, with an empty connection
            // string and an empty broker alias.
            WarnIfBrokerUnresolved(internalInfo.Publish, internalInfo.ConnSettings, cmd.CleanupKey);
            // The broker alias identifies the publish broker semantically -
            // resolve it from the connection string so the Result messages are self-describing.
            return new CleanupSettings(
                cmd.CleanupKey,
                cmd.Mode,
                cmd.ModeParameter,
                cmd.CheckInterval,
                internalInfo.Publish,
                internalInfo.ResultTopic,
                internalInfo.ConnSettings,
                ResolveBrokerAlias(internalInfo.ConnSettings),
                cmd.RetainRecords,
                cmd.AutoStart,
                cmd.Scope,
                cmd.TargetID,
                cmd.ReferenceTime,
                cmd.Lifetime,
                cmd.Alias);
        }

        private CleanupSettingsUpdate ToUpdateSettings(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            WarnIfBrokerUnresolved(internalInfo.Publish, internalInfo.ConnSettings, cmd.CleanupKey);
            return new CleanupSettingsUpdate(
                cmd.CleanupKey,
                cmd.ModeParameter,
                cmd.CheckInterval,
                internalInfo.Publish,
                internalInfo.ResultTopic,
                internalInfo.ConnSettings,
                ResolveBrokerAlias(internalInfo.ConnSettings),
                cmd.RetainRecords,
                cmd.AutoStart,
                cmd.ReferenceTime,
                cmd.Lifetime,
                cmd.Alias);
        }

        /// <summary>
        /// The sender resolves the broker settings from the alias and puts them into ConnSettings.
        /// A publish mode other than None with an empty ConnSettings means the alias could not be
        /// resolved - a configuration error, logged here for diagnostics.
        /// </summary>
        private void WarnIfBrokerUnresolved(CleanupPublishMode publish, string connSettings, System.Guid cleanupKey)
        {
            // Example: Publish=Off never logs, while any other mode together with a null or ""
            // connection string logs an error for that cleanup key.
            if (publish != CleanupPublishMode.Off && string.IsNullOrEmpty(connSettings))
            {
                ASP_Logging.LogCleanupSpecificError(
                    $"Cleanup {cleanupKey}: Publish={publish} but ConnSettings is empty - the sender failed to resolve the broker before sending.",
                    this.StorageGuid, cleanupKey);
            }
        }

        /// <summary>
        /// Extracts the alias stored in the broker connection settings.
        /// An unparseable connection string simply yields an empty alias.
        /// </summary>
        private static string ResolveBrokerAlias(string connSettings)
        {
            // Null or empty input returns an empty alias without attempting to parse.
            if (string.IsNullOrEmpty(connSettings)) return string.Empty;
            try
            {
                // A parse exception, a null settings object and a null alias all map to an empty
                // string, so callers always receive a non-null alias.
                IASPCommunicationSettings mqttSettings = ASPMqttConnectionSettings.FromString(connSettings);
                return mqttSettings?.Alias ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls return at once and do not reach base.Dispose again.
            if (_disposed) return;
            if (disposing)
            {
                // Engine and communication are released only on the disposing path, engine first,
                // before the base class disposes.
                _engine?.Dispose();
                _internalComm?.Dispose();
            }
            base.Dispose(disposing);
            _disposed = true;
        }
    }
}
