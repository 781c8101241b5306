/*
 * Publishes historical stream descriptions, device descriptions and symbol info from the storage
 * handler to an external MQTT broker. Streams are spread over a pool of client slots, each holding
 * a bounded number of streams. Start builds a separate MQTT connection from the instance client's
 * settings, subscribes to the storage events and starts a periodic sweep. Each storage event
 * resolves or creates a HistStreamInfo through GetOrCreateStreamInfo, which registers it in the
 * first slot with room or in a newly created slot. Entries leave through RemoveStream: on release
 * events, when an info reports it is ready for removal, or when a stream was not refreshed after a
 * reload. Reconnects trigger Reload, and Stop or Dispose send empty payloads for every stream and
 * dispose all slots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class ProvideHistoricalStreamsService : IProviderService, IDisposable
    {
        /// <summary>
        /// Time to wait after a full Reload before entries the storage did not resend are removed:
        /// 30000 ms, i.e. 30 s.
        /// </summary>
        private const int CleanupDelayMs = 30000;
        /// <summary>
        /// Pause between passes of RunSymbolInfoResendSweepAsync: 15000 ms, i.e. 15 s.
        /// </summary>
        private const int SymbolInfoResendSweepIntervalMs = 15000;
        /// <summary>
        /// Written into the Source of every description published externally;
        /// BuildExternalHistStreamPayload compares against it to recognise a payload that already
        /// carries it.
        /// </summary>
        private const string ExternalHistStreamSource = "TwinCAT Analytics Storage Provider";
        private IStorageHandle StorageHandler { get; }
        private ITcAlyStorageProviderInstanceClient InstanceClient { get; }
        /// <summary>
        /// Created in Start from the instance client's MQTT settings and shared with every slot;
        /// DisposeProviderComm sets it to null, which is why the handlers check for null and
        /// Connected before sending.
        /// </summary>
        private TcIoTCommunication_MQTT? ProviderComm;
        /// <summary>
        /// One entry per storage hist stream ID. Insertions happen only in GetOrCreateStreamInfo,
        /// and removals only in RemoveStream.
        /// </summary>
        private readonly ConcurrentDictionary<long, HistStreamInfo> histStreamInfos = new();
        /// <summary>
        /// Clamped in the constructor to at least the configured minimum and handed to every
        /// HistStreamInfo.
        /// </summary>
        private readonly int _histStreamDescUpdateIntervalMs;

        /// <summary>
        /// Pool of MQTT connection slots in use; new slots are created on demand as one fills up.
        /// </summary>
        private readonly List<HistStreamClientSlot> streamClientSlots = [];
        /// <summary>
        /// Capacity given to each new slot; the constructor forces it to be at least 1.
        /// </summary>
        private readonly int _maxHistoricalStreamsPerClient;
        /// <summary>
        /// Guards streamClientSlots, which is a plain List, and serialises slot choice in
        /// GetOrCreateStreamInfo against pool removal in OnSlotBecameEmpty and DeleteAllStreams.
        /// </summary>
        private readonly object slotsLock = new();

        /// <summary>
        /// Non-null only between a Reload and its cleanup task, and collects the IDs
        /// OnNewHistStream sees in that window. It is volatile because it is replaced and cleared
        /// from different threads.
        /// </summary>
        private volatile ConcurrentDictionary<long, byte>? reloadUpdatedStreamIds;
        /// <summary>
        /// Cancelled only by Dispose. It ends the background delays, the reconnect waits and the
        /// sweep loop; Stop alone does not cancel it.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _disposed;

        /// <summary>
        /// Only stores the dependencies and clamps the settings, e.g. maxHistoricalStreamsPerClient
        /// 0 becomes 1. Nothing connects until Start.
        /// </summary>
        internal ProvideHistoricalStreamsService(ITcAlyStorageProviderInstanceClient instanceclient, IStorageHandle storageHandler, int histStreamDescUpdateIntervalMs = Settings.ASPConfigSettings_V2.DefaultHistStreamDescUpdateIntervalMs, int maxHistoricalStreamsPerClient = Settings.ASPConfigSettings_V2.DefaultMaxHistoricalStreamsPerClient)
        {
            InstanceClient = instanceclient;
            StorageHandler = storageHandler;
            _histStreamDescUpdateIntervalMs = Math.Max(Settings.ASPConfigSettings_V2.MinHistStreamDescUpdateIntervalMs, histStreamDescUpdateIntervalMs);
            _maxHistoricalStreamsPerClient = Math.Max(1, maxHistoricalStreamsPerClient);
        }

        public event EventHandler<ProviderErrorEventArgs>? ProviderError;

        public event EventHandler<TcIoTTraceEventArgs>? Trace;

        /// <summary>
        /// The provider connection must come up first, and its connection events are subscribed
        /// only after Connect returns 0. If the instance client is not connected, no storage events
        /// are subscribed and the new connection is disposed again. Any exception is logged,
        /// cleaned up and rethrown.
        /// </summary>
        public void Start()
        {
            try
            {
                // Assumes the instance client's Communication is a TcIoTCommunication_MQTT; any
                // other type makes this line throw, and the catch below cleans up.
                ProviderComm = new TcIoTCommunication_MQTT((InstanceClient.Communication as TcIoTCommunication_MQTT)!.Settings!);
                ProviderComm.Identifier = "ProvideHistoricalStreamsService";
                ProviderComm.Trace += Client_Trace;
                if (ProviderComm.Connect() == 0)
                {
                    ProviderComm.ConnectionEstablished += ProviderComm_ConnectionEstablished;
                    ProviderComm.ConnectionClosed += ProviderComm_ConnectionClosed;
                }
                else
                {
                    throw new Exception("Failed to connect ProviderComm");
                }

                if (InstanceClient.Connected)
                {
                    InstanceClient.Communication.ConnectionEstablished += Communication_ConnectionEstablished;

                    StorageHandler.NewHistStreamDesc += OnNewHistStream;
                    StorageHandler.NewStreamDesc += OnNewStreamDeviceDesc;
                    StorageHandler.NewStreamSymInfo += OnNewStreamSymbolInfo;
                    StorageHandler.HistStreamDescReleased += OnHistStreamReleased;
                    StorageHandler.MultipleHistStreamDescReleased += OnDeletedMultipleStreams;
                    StorageHandler.HistStreamDescForceRelease += OnHistStreamForceRelease;

                    ASP_Logging.LogServerDebug("Provide HistoricalStreams: Start to provide historical Streams.");
                    // Fire-and-forget; the loop runs until _cts is cancelled in Dispose.
                    _ = Task.Run(RunSymbolInfoResendSweepAsync, _cts.Token);
                }
                else
                {
                    ASP_Logging.LogServerWarning("Provide HistoricalStreams: Connection could not be established.");
                    CleanupEventHandlers();
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Provide HistoricalStreams: Failed to start ProvideHistoricalStreamsService: " + ex.Message);
                CleanupEventHandlers();
                throw;
            }
        }

        private void Client_Trace(object? sender, TcIoTTraceEventArgs e)
        {
            Trace?.Invoke(this, e);
        }

        /// <summary>
        /// Storage events are unsubscribed first so no new entries appear while DeleteAllStreams
        /// releases the existing ones. Connection handlers go before ProviderComm is disposed, so a
        /// close raised during disposal starts no reconnect. Errors are only logged, and "Stopped"
        /// is logged either way.
        /// </summary>
        public void Stop()
        {
            try
            {
                UnsubscribeStorageEvents();
                DeleteAllStreams();
                UnsubscribeConnectionEvents();
                DisposeProviderComm();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error during stop: {ex.Message}");
            }

            ASP_Logging.LogServerInfo("Provide HistoricalStreams: Stopped.");
        }

        /// <summary>
        /// Cleanup event handlers on failure during start
        /// </summary>
        private void CleanupEventHandlers()
        {
            UnsubscribeStorageEvents();
            UnsubscribeConnectionEvents();
            DisposeProviderComm();
        }

        private void UnsubscribeStorageEvents()
        {
            // StorageHandler comes straight from the constructor argument and is not validated
            // there.
            if (StorageHandler != null)
            {
                StorageHandler.NewHistStreamDesc -= OnNewHistStream;
                StorageHandler.NewStreamDesc -= OnNewStreamDeviceDesc;
                StorageHandler.NewStreamSymInfo -= OnNewStreamSymbolInfo;
                StorageHandler.HistStreamDescReleased -= OnHistStreamReleased;
                StorageHandler.MultipleHistStreamDescReleased -= OnDeletedMultipleStreams;
                StorageHandler.HistStreamDescForceRelease -= OnHistStreamForceRelease;
            }
        }

        private void UnsubscribeConnectionEvents()
        {
            if (InstanceClient?.Communication != null)
            {
                InstanceClient.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            }

            if (ProviderComm != null)
            {
                ProviderComm.Trace -= Client_Trace;
                ProviderComm.ConnectionClosed -= ProviderComm_ConnectionClosed;
                ProviderComm.ConnectionEstablished -= ProviderComm_ConnectionEstablished;
            }
        }

        /// <summary>
        /// Disposal errors are logged, not thrown, and the field is cleared so later handlers treat
        /// the service as disconnected.
        /// </summary>
        private void DisposeProviderComm()
        {
            if (ProviderComm != null)
            {
                try
                {
                    ProviderComm.Dispose();
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error disposing ProviderComm: {ex.Message}");
                }

                ProviderComm = null;
            }
        }

        /// <summary>
        /// Creates a fresh tracking set before asking storage to resend everything; OnNewHistStream
        /// records each resent ID, and the scheduled cleanup removes entries that were not
        /// recorded. Each cleanup task takes whatever set is current, so with Reloads at 0 s and 10
        /// s, the task from the first consumes the second set at 30 s and the later task finds
        /// null.
        /// </summary>
        public void Reload()
        {
            ASP_Logging.LogServerInfo("Provide HistoricalStreams: Reloading all historical Streams.");
            reloadUpdatedStreamIds = new ConcurrentDictionary<long, byte>();
            StorageHandler.HistStreamDesc_ReloadAll();
            ScheduleCleanupStaleStreams();
        }

        /// <summary>
        /// Asks storage to resend one stream, identified by path, topic, system ID and layout, with
        /// an empty Guid. It does not touch the tracking set, so it schedules no cleanup.
        /// </summary>
        public void Reload(string path, string topic, string sysID, string layout)
        {
            StorageHandler.HistStreamDesc_Reload(path, topic, sysID, layout, default(Guid));
        }

        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            ProviderError?.Invoke(this, e);
        }

        /// <summary>
        /// Runs when the instance client's connection returns. If ProviderComm is down it only
        /// reconnects and returns, leaving the reload to ProviderComm_ConnectionEstablished.
        /// Otherwise it waits 1 s and reloads directly.
        /// </summary>
        private void Communication_ConnectionEstablished(object? sender, EventArgs e)
        {
            ASP_Logging.LogServerInfo("Provide HistoricalStreams: Connection Established");
            // Run on a background thread to avoid blocking/deadlocking the MQTT receive thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (ProviderComm != null && !ProviderComm.Connected)
                    {
                        await ProviderComm.ReConnectAsync(false, true, _cts.Token);
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Service is being stopped (Stop()/Dispose cancels _cts and disposes ProviderComm).
                    // Nothing to reload — avoid sending descriptions on a disposed/cancelled client.
                    return;
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error reconnecting ProviderComm: {ex.Message}");
                }

                // If we are shutting down, skip the reload entirely.
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                // Wait for MQTT connection to stabilize after reconnect
                await Task.Delay(1000, _cts.Token);
                Reload();
            });
        }

        /// <summary>
        /// This handler makes a single reconnect attempt after 2 s; a failure is only logged and
        /// nothing here retries.
        /// </summary>
        private void ProviderComm_ConnectionClosed(object? sender, EventArgs e)
        {
            ASP_Logging.LogServerWarning($"Provide HistoricalStreams: ProviderComm connection lost. Attempting reconnect... {ASP_Logging.GetThreadPoolStatus()}");
            _ = Task.Run(async () =>
            {
                try
                {
                    // Wait a bit before attempting reconnect to avoid thrashing
                    await Task.Delay(2000, _cts.Token);

                    if (ProviderComm != null && !ProviderComm.Connected)
                    {
                        await ProviderComm.ReConnectAsync(false, true, _cts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Service is being stopped; no reload needed.
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: ProviderComm reconnect failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Reached after any successful reconnect of ProviderComm, whichever handler started it, so
        /// every reconnect ends in one full Reload.
        /// </summary>
        private void ProviderComm_ConnectionEstablished(object? sender, EventArgs e)
        {
            ASP_Logging.LogServerInfo("Provide HistoricalStreams: ProviderComm connected. Reloading streams.");
            _ = Task.Run(async () =>
            {
                try
                {
                    // Wait for MQTT connection to stabilize after reconnect
                    await Task.Delay(1000, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                // Reload all streams to re-send their descriptions
                Reload();
            });
        }

        /// <summary>
        /// async void, so every exception must be caught inside. Streams arriving while
        /// ProviderComm is down are skipped and not recorded in the tracking set, so a reload
        /// cleanup can remove them. A null description still goes out as an empty payload before
        /// removal is requested.
        /// </summary>
        private async void OnNewHistStream(object? sender, NewHistStreamDescriptionEventArgs e)
        {
            try
            {
                if (ProviderComm == null || !ProviderComm.Connected)
                {
                    ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Skipping stream [{e.HistStreamID_Storage}] update - ProviderComm not connected.");
                    return;
                }

                // Recorded before the slot check and the send, so a stream counts as refreshed
                // even when its send fails.
                reloadUpdatedStreamIds?.TryAdd(e.HistStreamID_Storage, 0);

                // May create a slot and connect it, which is why this can take as long as an MQTT
                // connect.
                HistStreamInfo info = GetOrCreateStreamInfo(e.HistStreamID_Storage, e.StorageGuid);
                if (info.Slot == null)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Cannot send historical stream Description [{e.HistStreamID_Storage}] because no client is available.");
                    return;
                }

                byte[] payloadData = BuildExternalHistStreamPayload(e.Description);
                var (sendResult, maxRetriesExceeded) = await info.TrySendStreamDescriptionAsync(payloadData);
                // Send failures are logged only while the info still reports a connection: as a
                // warning once retries are exhausted, otherwise at debug level.
                if (sendResult != 0 && info.Connected)
                {
                    if (maxRetriesExceeded)
                    {
                        ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error sending historical stream [{e.HistStreamID_Storage}] description. Error Code: {sendResult} (max retries exceeded)");
                    }
                    else
                    {
                        ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Error sending historical stream [{e.HistStreamID_Storage}] description. Error Code: {sendResult}");
                    }
                }

                // A null description marks the stream as gone. Its empty payload has already been
                // sent above, and this service removes the entry, without releasing again, once
                // the info raises StreamRemovalReady.
                if (e.Description == null)
                {
                    info.RequestRemoval();
                    return;
                }

                // Self-healing check: the storage stream holds a symbol info that was never
                // confirmed on the external broker — request a resend. The claim ensures only
                // one request per stream; a periodic sweep re-checks streams whose claim was refused.
                if (info.TryClaimSymbolInfoResend())
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Stream [{e.HistStreamID_Storage}] has symbol info at the storage but none confirmed on the external broker - requesting resend.");
                    StorageHandler.HistStreamDesc_ReloadByHistStreamID(e.HistStreamID_Storage);
                }
            }
            catch (Exception ex)
            {
                string streamName = "";
                try
                {
                    // The name only enriches the log message; any failure looking it up is logged,
                    // and the warning below is still written with an empty name.
                    streamName = StorageHandler.AvailableSlaveDescs.Find(s => s.Info.Storage.StorageGUID == e.StorageGuid).Info.Storage.StorageName;
                }
                catch (Exception)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error reading StorageName of Storage [{e.StorageGuid}] while providing new HistoricalStream.");
                }

                ASP_Logging.LogStorageSpecificWarning($"Provide HistoricalStreams: Storagehandler Error, NewHistStream: " + ex.Message, e.StorageGuid, streamName);
            }
        }

        /// <summary>
        /// Builds the payload published to the external broker: the description is rewritten
        /// with the provider's identity in "Source". A description that already carries this
        /// identity is forwarded unchanged.
        /// </summary>
        private static byte[] BuildExternalHistStreamPayload(TcIoTAlySPHistoricalStream_Desc? description)
        {
            if (description == null)
            {
                return Array.Empty<byte>();
            }

            if (string.Equals(description.Source, ExternalHistStreamSource, StringComparison.Ordinal))
            {
                return description.RawData; // replay of our own stored payload
            }

            // Any other Source is replaced: the raw data is parsed into a new description and its
            // rewritten RawData is what gets published.
            TcIoTAlySPHistoricalStream_Desc replayed = new TcIoTAlySPHistoricalStream_Desc(description.RawData, false)
            {
                Source = ExternalHistStreamSource
            };
            return replayed.RawData;
        }

        /// <summary>
        /// Same pattern as OnNewHistStream for the device description, but it neither records the
        /// reload set nor checks the symbol-info claim. Failures are warnings regardless of
        /// retries.
        /// </summary>
        private async void OnNewStreamDeviceDesc(object? sender, NewStreamDescriptionEventArgs e)
        {
            try
            {
                if (ProviderComm == null || !ProviderComm.Connected)
                {
                    return;
                }

                HistStreamInfo info = GetOrCreateStreamInfo(e.HistStreamID, e.StorageGuid);
                if (info.Slot == null)
                {
                    return;
                }

                // A null description is sent as an empty payload, then removal is requested below.
                byte[] description = e.Description?.RawData ?? Array.Empty<byte>();
                var (sendResult, _) = await info.TrySendDeviceDescriptionAsync(description);
                if (sendResult != 0 && info.Connected)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error sending historical stream [{e.HistStreamID}] Device description. Error Code: {sendResult}");
                }

                if (e.Description == null)
                {
                    info.RequestRemoval();
                }
            }
            catch (Exception ex)
            {
                string streamName = "";
                try
                {
                    streamName = StorageHandler.AvailableSlaveDescs.Find(s => s.Info.Storage.StorageGUID == e.StorageGuid).Info.Storage.StorageName;
                }
                catch (Exception)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error reading StorageName of Storage [{e.StorageGuid}] while providing new StreamDeviceDesc.");
                }

                ASP_Logging.LogStorageSpecificWarning($"Provide HistoricalStreams: Storagehandler Error, StreamDeviceDesc: " + ex.Message, e.StorageGuid, streamName);
            }
        }

        /// <summary>
        /// Same pattern for the symbol info bytes. A null SymInfo is sent as an empty array and
        /// then leads to removal.
        /// </summary>
        private async void OnNewStreamSymbolInfo(object? sender, NewStreamSymbolInfoEventArgs e)
        {
            try
            {
                if (ProviderComm == null || !ProviderComm.Connected)
                {
                    return;
                }

                HistStreamInfo info = GetOrCreateStreamInfo(e.HistStreamID, e.StorageGuid);
                if (info.Slot == null)
                {
                    return;
                }

                byte[] symInfo = e.SymInfo ?? Array.Empty<byte>();
                var (sendResult, _) = await info.TrySendSymbolInfoAsync(symInfo);
                if (sendResult != 0 && info.Connected)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error sending historical stream [{e.HistStreamID}] symbolic. Error Code: {sendResult}");
                }

                if (e.SymInfo == null)
                {
                    info.RequestRemoval();
                }
            }
            catch (Exception ex)
            {
                string streamName = "";
                try
                {
                    streamName = StorageHandler.AvailableSlaveDescs.Find(s => s.Info.Storage.StorageGUID == e.StorageGuid).Info.Storage.StorageName;
                }
                catch (Exception)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error reading StorageName of Storage [{e.StorageGuid}] while providing new StreamSymbolInfo.");
                }

                ASP_Logging.LogStorageSpecificWarning($"Provide HistoricalStreams: Storagehandler Error, StreamSymbolInfo: " + ex.Message, e.StorageGuid, streamName);
            }
        }

        /// <summary>
        /// Releasing means sending empty payloads for all three parts before the entry is disposed.
        /// </summary>
        private void OnHistStreamReleased(object? sender, HistStreamDescReleasedEventArgs e)
        {
            RemoveStream(e.HistStreamID, release: true);
        }

        /// <summary>
        /// Item1 of each tuple is the hist stream ID that gets released.
        /// </summary>
        private void OnDeletedMultipleStreams(object? sender, MultipleStreamDescReleasedEventArgs e)
        {
            foreach (var stream in e.DeletedHistStreams)
            {
                RemoveStream(stream.Item1, release: true);
            }
        }

        /// <summary>
        /// Immediately releases a historical stream from the external MQTT broker
        /// and removes its slot, without waiting for the slot-drain logic to run.
        /// </summary>
        private void OnHistStreamForceRelease(object? sender, HistStreamDescReleasedEventArgs e)
        {
            // Creating an entry when none exists makes sure empty payloads go out even for a
            // stream this service never published; that can create and connect a slot just to
            // release. Nothing is sent while ProviderComm is down.
            try
            {
                if (ProviderComm == null || !ProviderComm.Connected)
                {
                    ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Skipping force release of stream [{e.HistStreamID}] - ProviderComm not connected.");
                    return;
                }

                // Ensure the stream has a HistStreamInfo so we can reach its slot
                GetOrCreateStreamInfo(e.HistStreamID, e.StorageGuid);

                // Remove fully from the broker pool: unregister from slot, dispose cleanup
                RemoveStream(e.HistStreamID, release: true);
                ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Force-released stream [{e.HistStreamID}] from external broker.");
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error during force release of stream [{e.HistStreamID}]: {ex.Message}");
            }
        }

        /// <summary>
        /// The lock-free lookup serves existing IDs. Missing ones are added only under slotsLock,
        /// so the GetOrAdd factory cannot run twice at once for an ID and leave a second
        /// registration in some slot.
        /// </summary>
        private HistStreamInfo GetOrCreateStreamInfo(long histStreamID, Guid storageGuid)
        {
            if (histStreamInfos.TryGetValue(histStreamID, out HistStreamInfo? info))
            {
                return info;
            }

            HistStreamClientSlot? slotToConnect = null;
            HistStreamInfo result;

            lock (slotsLock)
            {
                // The factory is the only place slotToConnect is set, and it is non-null only when
                // a brand-new slot was added to the pool.
                result = histStreamInfos.GetOrAdd(histStreamID, _ =>
                {
                    HistStreamInfo created = CreateAndRegisterStreamInfoUnsafe(histStreamID, storageGuid, out slotToConnect);
                    created.StreamRemovalReady += OnStreamRemovalReady;
                    return created;
                });
            }

            // Connect new slot outside the lock to avoid blocking other callers during MQTT connect
            slotToConnect?.Connect();

            return result;
        }

        /// <summary>
        /// Finds a non-full slot or creates a new one, then registers the provided HistStreamInfo.
        /// IMPORTANT — caller must hold slotsLock.
        /// If Slot.Connect() is needed (new slot), set newSlot so the caller can connect outside the lock.
        /// </summary>
        private HistStreamInfo CreateAndRegisterStreamInfoUnsafe(long histStreamID, Guid storageGuid, out HistStreamClientSlot? newSlot)
        {
            newSlot = null;
            foreach (HistStreamClientSlot slot in streamClientSlots)
            {
                if (!slot.IsFull && !slot.IsRetired)
                {
                    var candidate = new HistStreamInfo(slot, storageGuid, histStreamID, _histStreamDescUpdateIntervalMs);
                    if (slot.TryRegister(candidate))
                    {
                        return candidate;
                    }
                }
            }

            // No existing non-full, non-retired slot — create a new one (Connect called by caller outside lock)
            HistStreamClientSlot newClientSlot = CreateSlot();
            streamClientSlots.Add(newClientSlot);
            var info = new HistStreamInfo(newClientSlot, storageGuid, histStreamID, _histStreamDescUpdateIntervalMs);
            newClientSlot.TryRegister(info);
            newSlot = newClientSlot;
            return info;
        }

        /// <summary>
        /// Creates a new HistStreamClientSlot. Must be called under slotsLock.
        /// </summary>
        private HistStreamClientSlot CreateSlot()
        {
            HistStreamClientSlot newSlot = new HistStreamClientSlot(InstanceClient, ProviderComm!, _maxHistoricalStreamsPerClient);
            newSlot.BecameEmpty += OnSlotBecameEmpty;
            return newSlot;
        }

        /// <summary>
        /// Called when a slot has drained to zero streams. Removes it from the pool and disposes it.
        /// </summary>
        private void OnSlotBecameEmpty(object? sender, EventArgs e)
        {
            if (sender is not HistStreamClientSlot slot)
            {
                return;
            }

            lock (slotsLock)
            {
                if (!slot.IsEmpty)
                {
                    return; // Stream was added between the empty-signal and this handler
                }

                if (!streamClientSlots.Remove(slot))
                {
                    return;
                }
            }

            slot.BecameEmpty -= OnSlotBecameEmpty;
            slot.Dispose();
            ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Disposed empty client slot.");
        }

        /// <summary>
        /// Removal requested by the info itself does not release, so no further empty payloads are
        /// sent.
        /// </summary>
        private void OnStreamRemovalReady(object? sender, EventArgs e)
        {
            if (sender is HistStreamInfo info)
            {
                RemoveStream(info.HistStreamID);
            }
        }

        /// <summary>
        /// Schedules removal of HistStreamInfo entries that were not refreshed
        /// by the storage within a fixed delay after a reload.
        /// </summary>
        private void ScheduleCleanupStaleStreams()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(CleanupDelayMs, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // The set is read and then cleared, so OnNewHistStream stops recording and any
                // other pending cleanup finds null and does nothing.
                ConcurrentDictionary<long, byte>? updatedIds = reloadUpdatedStreamIds;
                reloadUpdatedStreamIds = null;
                if (updatedIds == null)
                {
                    return;
                }

                // Snapshots the IDs first because RemoveStream changes the dictionary.
                long[] removedIds = histStreamInfos.Keys
                    .Where(id => !updatedIds.ContainsKey(id))
                    .ToArray();

                foreach (long id in removedIds)
                {
                    RemoveStream(id, release: true);
                }

                if (removedIds.Length > 0)
                {
                    ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Cleaned up {removedIds.Length} stale stream client(s) after reload.");
                }
            });
        }

        /// <summary>
        /// Background sweep: periodically re-requests descriptions for streams whose
        /// symbol info has not been confirmed on the external broker.
        /// Claim-based, so it cannot conflict with the inline self-healing check.
        /// </summary>
        private async Task RunSymbolInfoResendSweepAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(SymbolInfoResendSweepIntervalMs, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (ProviderComm == null || !ProviderComm.Connected)
                {
                    continue; // reconnect triggers Reload anyway
                }

                SweepSymbolInfoResendsOnce();
            }
        }

        /// <summary>
        /// Values of a ConcurrentDictionary is a snapshot, so entries removed concurrently do not
        /// break the loop. Per-stream errors are caught so one failure does not end the pass.
        /// </summary>
        private void SweepSymbolInfoResendsOnce()
        {
            foreach (HistStreamInfo info in histStreamInfos.Values)
            {
                if (info.TryClaimSymbolInfoResend())
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Stream [{info.HistStreamID}] has symbol info at the storage but none confirmed on the external broker (periodic recheck) - requesting resend.");
                    try
                    {
                        StorageHandler.HistStreamDesc_ReloadByHistStreamID(info.HistStreamID);
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error requesting symbol-info resend for stream [{info.HistStreamID}]: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// TryRemove ensures only one caller handles a given entry. On release while connected, the
        /// three empty payloads are sent concurrently and the calling thread blocks for up to 2000
        /// ms; a timeout is only logged. The finally block always disposes the info and unregisters
        /// it from its slot, which may drain the slot and trigger OnSlotBecameEmpty.
        /// </summary>
        private void RemoveStream(long histStreamID, bool release = false)
        {
            if (histStreamInfos.TryRemove(histStreamID, out HistStreamInfo? info))
            {
                try
                {
                    info.StreamRemovalReady -= OnStreamRemovalReady;
                    if (release)
                    {
                        if (ProviderComm?.Connected == true)
                        {
                            byte[] empty = Array.Empty<byte>();
                            if (!Task.WaitAll(new Task[]
                            {
                            info.TrySendStreamDescriptionAsync(empty),
                            info.TrySendDeviceDescriptionAsync(empty),
                            info.TrySendSymbolInfoAsync(empty),
                        }, 2000))
                            {
                                ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Timeout releasing historical Stream [{histStreamID}].");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Error releasing historical Stream [{histStreamID}]: {ex.Message}");
                }
                finally
                {
                    info.Dispose();
                    info.Slot?.Unregister(histStreamID);
                }
            }
        }

        /// <summary>
        /// Each stream is released first, while the slots still exist to send through. The slots
        /// are then disposed under the lock, with BecameEmpty unsubscribed first so a slot drained
        /// here is not removed and disposed again by the handler.
        /// </summary>
        private void DeleteAllStreams()
        {
            foreach (long key in histStreamInfos.Keys.ToArray())
            {
                RemoveStream(key, release: true);
            }

            lock (slotsLock)
            {
                foreach (HistStreamClientSlot slot in streamClientSlots)
                {
                    slot.BecameEmpty -= OnSlotBecameEmpty;
                    slot.Dispose();
                }

                streamClientSlots.Clear();
            }
        }

        /// <summary>
        /// The flag makes repeated calls no-ops. Cancelling before Stop lets pending delays and the
        /// sweep end instead of reconnecting or reloading during teardown, and the token source is
        /// disposed last.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _cts.Cancel();
            Stop();
            _cts.Dispose();
        }
    }
}
