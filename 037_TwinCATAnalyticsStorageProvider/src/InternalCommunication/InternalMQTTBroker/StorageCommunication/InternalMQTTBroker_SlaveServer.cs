/*
 * Connects a storage slave to its master through an internal MQTT broker, turns incoming slave
 * notifications into base-class events, and packs outgoing requests into internal command
 * payloads. An MQTT client and the storage control object that wraps it are created together in
 * Init and torn down together in DisposeInternalComm, so both fields are either set or null as a
 * pair. Connect, and every Send method through CheckInternalComm, create them on first use.
 * Incoming data reaches the base class through DataReceived. Reconnect only retries an existing
 * pair and never creates one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.StorageCommunication
{
    /// <summary>
    /// Server for one storage, identified by the GUID passed to the base class, that reaches the
    /// master through the internal MQTT broker.
    /// </summary>
    public class InternalMQTTBroker_SlaveServer : SlaveComm_Server
    {
        /// <summary>
        /// Lock taken only by CheckInternalComm, so that concurrent Send calls do not each run Init
        /// and replace each other's client.
        /// </summary>
        private Object objCheckInternalCommLock;
        private IASPMqttConnectionSettings ConnSettings;
        /// <summary>
        /// Storage control object that owns subscriptions and command sending. It is null until
        /// Init runs and is set back to null by DisposeInternalComm, and later calls then rebuild
        /// it.
        /// </summary>
        private AlySPInternal_StorageCtrl? InternalComm_MasterSpecific;
        /// <summary>
        /// The raw MQTT client given to the control object. It is kept here as well so that its
        /// Trace handler can be detached and the client disposed on its own.
        /// </summary>
        private TcIoTCommunication_MQTT? _communication;

        public InternalMQTTBroker_SlaveServer(IASPMqttConnectionSettings connSettings, Guid storageGuid, Settings.ProviderSetting.DebugLogmodes logmode) : base(storageGuid, logmode)
        {
            this.objCheckInternalCommLock = new Object();
            this.ConnSettings = connSettings;
        }

        public override Enums.CommunicationType communicationType => Enums.CommunicationType.InternalMQTTBroker;
        public override string CommunicationSettings
        {
            get
            {
                string res = string.Empty;
                // The settings serialize themselves into the out string; the initial empty value
                // is overwritten by Write.
                this.ConnSettings.Write(out res);
                return res;
            }
        }

        /// <summary>
        /// Reports false before the first Init and after disposal, when the control object is null.
        /// </summary>
        public override bool Connected => InternalComm_MasterSpecific?.Connected ?? false;

        /// <summary>
        /// Falls back to 60000 only when no settings object is present.
        /// </summary>
        public override long CommunicationTimeout => ConnSettings?.CommunicationTimeout ?? 60000L;


        /// <summary>
        /// Any previous control object and client are disposed first, so handlers attached to an
        /// older client do not keep firing into this instance. Throws when no connection settings
        /// were supplied, and that exception reaches Connect or the Send callers.
        /// </summary>
        private void Init()
        {
            if (this.ConnSettings != null)
            {
                DisposeInternalComm();

                this.InternalComm_MasterSpecific = new AlySPInternal_StorageCtrl(this.StorageGuid);

                // The identifier embeds the storage GUID, which keeps the client of each storage
                // server distinct on the broker.
                this._communication = new TcIoTCommunication_MQTT(this.ConnSettings)
                {
                    Identifier = $"InternalMQTTBroker_ServerSpecific_{this.StorageGuid}"
                };
                this._communication.RetainsLeaveBehind = true;
                this._communication.Trace += Communication_Traced;

                // The client is handed to the control object before the connection events are
                // attached, because those events are reached through the control object's
                // Communication property.
                this.InternalComm_MasterSpecific.Init(this._communication);

                this.InternalComm_MasterSpecific.DataReceived += DataReceived;

                this.InternalComm_MasterSpecific.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                this.InternalComm_MasterSpecific.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;
            }
            else
            {
                throw new Exception("No ConnectionSettings available");
            }
        }

        /// <summary>
        /// Runs on the thread pool and creates the communication on first use. It then waits until
        /// the underlying client reports a connection or 30 polls of 100 ms (about 3 seconds) have
        /// passed, whichever comes first.
        /// </summary>
        public override Task<bool> Connect(CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                if (InternalComm_MasterSpecific == null)
                {
                    this.Init();
                }

                if (this.InternalComm_MasterSpecific.Connected == false)
                {
                    this.InternalComm_MasterSpecific.Connect();
                }

                // The poll watches the underlying client's state, while the returned value comes
                // from the control object's own Connected property.
                for (int i = 0; this.InternalComm_MasterSpecific.Communication.Connected == false && i < 30; i++)
                {
                    Task.Delay(100).Wait();
                }

                return this.InternalComm_MasterSpecific?.Connected ?? false;
            }
            );
        }

        /// <summary>
        /// Keeps retrying once per second until connected or cancelled. It returns false at once if
        /// nothing has been initialized, because it does not call Init. It returns true if the
        /// connection is already up or ReconnectAsync returns 0. Any other result or exception is
        /// logged and retried.
        /// </summary>
        public override async Task<bool> Reconnect(CancellationToken cancellationToken)
        {
            try
            {
                // Keep retrying until cancelled
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Early exit if components are null
                    if (_communication == null || InternalComm_MasterSpecific == null)
                    {
                        return false;
                    }

                    // Check if already connected
                    if (InternalComm_MasterSpecific.Connected)
                    {
                        return true;
                    }

                    // Attempt reconnection
                    try
                    {
                        // The exception filter below lets an OperationCanceledException from this
                        // call pass to the outer catch, which ends the loop and returns false.
                        int result = await InternalComm_MasterSpecific.ReconnectAsync(cancellationToken);

                        // Check for success
                        if (result == 0)
                        {
                            // Restore MessageServer notifications after successful connection
                            this.InternalComm_MasterSpecific.AddEndpointNotifications();
                            // This point is reached only after AddEndpointNotifications has run.
                            // Without that call a reconnected client would receive no endpoint
                            // data, because the connection handling removes notifications on
                            // reconnect.
                            return true;
                        }
                        else
                        {
                            // Log the non-zero result for debugging
                            ASP_Logging.LogServiceDebug($"InternalComm MasterSpecified | {StorageGuid}: ReConnect failed (Result:{result}). Retrying...", "");
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Log exception but continue retry loop
                        ASP_Logging.LogServiceDebug($"InternalComm MasterSpecified | {StorageGuid}: Reconnect exception: {ex.Message}. Retrying...", "");
                    }

                    // Wait before next retry
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation requested, exit gracefully
            }

            return false;
        }

        /// <summary>
        /// Removes the notifications on the broker before the handler is detached and both objects
        /// are disposed. Afterwards Connected is false and the next Connect or Send creates a fresh
        /// pair.
        /// </summary>
        public override Task Disconnect()
        {
            return Task.Run(() =>
            {
                if (this.InternalComm_MasterSpecific != null)
                {
                    this.InternalComm_MasterSpecific.DeleteNotification();
                    this.InternalComm_MasterSpecific.DataReceived -= DataReceived;
                }

                // DisposeInternalComm detaches DataReceived again; removing a handler that is no
                // longer attached has no effect.
                DisposeInternalComm();
            }
            );
        }

        /// <summary>
        /// Forwards the client's close event to the base class unchanged.
        /// </summary>
        private void CommClient_ConnectionClosed(object? sender, EventArgs e)
        {
            base.OnCommClientConnectionClosed(sender, e);
        }

        /// <summary>
        /// Forwards the established-connection event to the base class; restoring the notifications
        /// happens elsewhere, for example in Reconnect.
        /// </summary>
        private void CommClient_ConnectionEstablished(object? sender, EventArgs e)
        {
            // Attention: In case of reconnect the MessageServer notifications are deleted in the connection handle, and assign in receiver.
            //            So we have to ensure (in the other Messaging Clients) that the notifications are reassigned after a reconnect

            base.OnCommClientConnectionEstablished(sender, e);
        }

        /// <summary>
        /// Converts the IoT trace arguments into the internal trace type before handing them to the
        /// base class.
        /// </summary>
        private void Communication_Traced(object? sender, IoT.TcIoTTraceEventArgs e)
        {
            base.HandleCommunicationTrace(e.ToInternalTraceEventArgs());
        }

        /// <summary>
        /// Guard used by every Send method: under the lock it creates the communication if missing
        /// and starts a connect if not connected. It then reports whether the control object says
        /// it is connected. A false result makes the calling Send method skip its command without
        /// error; Init exceptions propagate.
        /// </summary>
        private bool CheckInternalComm()
        {
            lock (objCheckInternalCommLock)
            {
                if (this.InternalComm_MasterSpecific == null)
                {
                    this.Init();
                }

                if (this.InternalComm_MasterSpecific.Connected == false)
                {
                    this.InternalComm_MasterSpecific.Connect();
                }

                return this.InternalComm_MasterSpecific != null && this.InternalComm_MasterSpecific.Connected;
            }
        }

        /// <summary>
        /// Delegates to the control object and does nothing when none has been created.
        /// </summary>
        public override void CleanCommunication()
        {
            // Cleaning MQTT connection (if not connected)
            this.InternalComm_MasterSpecific?.CleanClientMainConnection();
        }

        /// <summary>
        /// Uses two separate try blocks, so a failure while disposing the control object still lets
        /// the MQTT client be disposed. Errors are logged and not rethrown, which lets Dispose and
        /// Init continue.
        /// </summary>
        private void DisposeInternalComm()
        {
            try
            {
                if (this.InternalComm_MasterSpecific != null)
                {
                    // Detach event handlers first
                    this.InternalComm_MasterSpecific.DataReceived -= DataReceived;

                    // Clean internal comm events
                    if (this.InternalComm_MasterSpecific.Communication != null)
                    {
                        this.InternalComm_MasterSpecific.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                        this.InternalComm_MasterSpecific.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                    }
                    this.InternalComm_MasterSpecific.Dispose();
                    this.InternalComm_MasterSpecific = null;
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError($"InternalComm MasterSpecific Disposed: {e.Message}", e.StackTrace);
            }

            try
            {
                if (this._communication != null)
                {
                    this._communication.Trace -= Communication_Traced;
                    (this._communication as IDisposable)?.Dispose();
                    this._communication = null;
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError($"Internal MQTT Communication Disposed: {e.Message}", e.StackTrace);
            }
        }

        /// <summary>
        /// Routes each notification type to the matching base-class event. With EmptyData set, the
        /// event arguments carry only the identifier or an empty collection. Otherwise the payload
        /// is parsed with the internal description types, always with false as the second argument.
        /// </summary>
        private void DataReceived(object? sender, AlySPSlaveDataEventArgs e)
        {
            switch (e.Type)
            {
                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStorageDesc:
                    if (e.EmptyData)
                    {
                        base.OnReceivedSlaveDesc(sender, new SlaveDescEventArgs());
                    }
                    else
                    {
                        AlysSPSlave_InternalDesc slaveDesc = new AlysSPSlave_InternalDesc(e.Data, false);

                        base.OnReceivedSlaveDesc(sender, new SlaveDescEventArgs(slaveDesc.Timestamp, slaveDesc.Status, slaveDesc.StatusMessage));
                    }

                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedHistStreamDesc:

                    // The stream ID comes from the topic segment that starts with "Stream_". For
                    // example "a/Stream_12/Desc" gives segment "Stream_12", last part "12", ID 12.
                    // A topic with no such segment makes First throw. A non-numeric suffix leaves
                    // the ID at 0.
                    Int32.TryParse(e.Notification.Split('/').First(s => s.StartsWith("Stream_")).Split('_').Last(), out int storageID_StreamByNot);

                    if (e.EmptyData)
                    {
                        base.OnReceivedHistStreamDesc(sender, new HistoricalStreamDescEventArgs(storageID_StreamByNot));
                    }
                    else
                    {
                        AlySPHistoricalStream_InternalDesc histStreamDesc = new AlySPHistoricalStream_InternalDesc(e.Data, false);

                        // convert special HistStream to normal HisStream id! (negativ HisStream id)
                        base.OnReceivedHistStreamDesc(sender, new HistoricalStreamDescEventArgs(storageID_StreamByNot,
                            histStreamDesc.HistStreamID, histStreamDesc.Source, histStreamDesc.SystemSource,
                            histStreamDesc.StreamTopic, histStreamDesc.StreamAlias, histStreamDesc.StreamSystemID,
                            histStreamDesc.SystemAlias, histStreamDesc.Layout, histStreamDesc.CycleTime,
                            histStreamDesc.DataSize, histStreamDesc.IsEvtBsdStream, histStreamDesc.Records,
                            histStreamDesc.Storage, histStreamDesc.RecordName, histStreamDesc.Address,
                            histStreamDesc.Latitude, histStreamDesc.Longitude, histStreamDesc.SymbolMode, histStreamDesc.Symbols, histStreamDesc.Metadata, histStreamDesc.StreamType));
                    }

                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStreamDescription:

                    // Same topic parsing as for historical stream descriptions; the ID is 0 when
                    // the suffix is not numeric.
                    Int32.TryParse(e.Notification.Split('/').First(s => s.StartsWith("Stream_")).Split('_').Last(), out int storageID_StreamByNot2);

                    if (e.EmptyData)
                    {
                        base.OnReceivedStreamDesc(sender, new StreamDescEventArgs(storageID_StreamByNot2));
                    }
                    else
                    {
                        // The payload is parsed as a TcIoT device description and passed on whole,
                        // not taken apart field by field.
                        TwinCAT.IoT.Communication.PayLoad.TcIoTDevice_Desc tmpStreamDesc = new TwinCAT.IoT.Communication.PayLoad.TcIoTDevice_Desc(e.Data);

                        base.OnReceivedStreamDesc(sender, new StreamDescEventArgs(storageID_StreamByNot2, tmpStreamDesc));
                    }

                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStreamSymbolInfo:

                    // Same topic parsing again. The symbol info payload is not parsed here and is
                    // forwarded as raw bytes.
                    Int32.TryParse(e.Notification.Split('/').First(s => s.StartsWith("Stream_")).Split('_').Last(), out int storageID_StreamByNot3);

                    if (e.EmptyData)
                    {
                        base.OnReceivedStreamSymbolInfo(sender, new StreamSymbolInfoEventArgs(storageID_StreamByNot3));
                    }
                    else
                    {
                        base.OnReceivedStreamSymbolInfo(sender, new StreamSymbolInfoEventArgs(storageID_StreamByNot3, e.Data));
                    }

                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedActiveRecordings:

                    if (e.EmptyData)
                    {
                        // Empty data is reported as an empty list with update type
                        // Changed_addedOrRemoved, meaning the full set of active recordings is now empty.
                        base.OnReceivedactiveRecordings(sender, new ActiveRecordingsEventArgs(new List<Payload.Desc.TcIoTAlySPRecordData_Desc.Record>(), Enums.RecordDataUpdateType.Changed_addedOrRemoved));
                    }
                    else
                    {
                        // The update type comes from the payload itself, so non-empty messages can
                        // report any update kind, not only added or removed.
                        AlySPRecordData_InternalDesc recordData = new AlySPRecordData_InternalDesc(e.Data, false);
                        base.OnReceivedactiveRecordings(sender, new ActiveRecordingsEventArgs(recordData.Recordings, recordData.UpdateType));
                    }

                    break;


                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedStorageStatistics:

                    // Empty data produces statistics arguments with no info object; otherwise the
                    // payload is parsed into SlaveStatisticInfo.
                    base.OnReceivedStorageStatistics(sender, e.EmptyData ? new StorageStatisticsEventArgs() : new StorageStatisticsEventArgs(new SlaveStatisticInfo(e.Data, false)));

                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedSlaveMessage:

                    // The storageID is the last token in the msg topic
                    Int32.TryParse(e.Notification.Split('/').Last(), out int storageID_SlaveMsg);

                    // For example topic "x/y/7" gives storage ID 7; a non-numeric last segment
                    // gives 0.
                    if (e.EmptyData)
                    {
                        base.OnReceivedStorageMessage(sender, new StorageMessageEventArgs(storageID_SlaveMsg));
                    }
                    else
                    {
                        TcIoTAlySP_InternalMsg internalMsg = new TcIoTAlySP_InternalMsg(e.Data, false);
                        base.OnReceivedStorageMessage(sender, new StorageMessageEventArgs(storageID_SlaveMsg, internalMsg.Severity, internalMsg.Message));
                    }

                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedActiveHistoricalStream:

                    if (e.EmptyData)
                    {
                        // Empty data is reported as an empty list of active historical streams
                        // rather than being skipped.
                        base.OnReceivedActiveHistoricalStream(sender, new ActivehistoricalStreamEventArgs(new List<Info.HistoricalStream>()));
                    }
                    else
                    {
                        AlySPActiveHistoricalStream_InternalDesc activeHistStreams = new AlySPActiveHistoricalStream_InternalDesc(e.Data, false);
                        base.OnReceivedActiveHistoricalStream(sender, new ActivehistoricalStreamEventArgs(activeHistStreams.ActiveHistoricalStreams));
                    }

                    break;

                default:
                    // Notification types not listed above are ignored without raising any event.
                    return;
            }
        }

        /// <summary>
        /// Sends a delete command for one stored historical recording; nothing is sent when no
        /// connection can be made.
        /// </summary>
        public override void SendDeleteHistoricalStream(long historicalRecordingID_Storage)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_DeleteHistRecording_Cmd cmd = new TcIoTAlySPInternal_DeleteHistRecording_Cmd(false);
                cmd.HistoricalRecordingID = historicalRecordingID_Storage;

                this.InternalComm_MasterSpecific.SendDeleteHistoricalStreamCmd(cmd);
            }
        }

        /// <summary>
        /// Sends one command covering all given record IDs in a single payload.
        /// </summary>
        public override void SendDeleteRecords(List<long> recordIDs)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_DeleteRecords_Cmd cmd = new TcIoTAlySPInternal_DeleteRecords_Cmd(false);
                cmd.RecordIDs = recordIDs;

                this.InternalComm_MasterSpecific.SendDeleteRecordsCmd(cmd);
            }
        }

        /// <summary>
        /// A non-zero result from the ping is only logged at debug level; the caller is not told it
        /// failed.
        /// </summary>
        public override void SendPing(bool ping)
        {
            if (CheckInternalComm())
            {
                int result = this.InternalComm_MasterSpecific.SendClientSpecificPing(ping);
                if (result != 0)
                {
                    ASP_Logging.LogServiceDebug($"InternalComm MasterSpecified | {StorageGuid}: Ping failed (Result:{result}).", "");
                }
            }
        }

        /// <summary>
        /// The global active-stream GUID travels with the request input, so the master can tie the
        /// result to one active historical stream.
        /// </summary>
        public override void SendStartHistoricalData(InternalCommunication.Helper.CommandInputs.GetHistoricalStreamInput getHistoricalInput, Guid globalActiveHistStreamGuid)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_GetHistorical_Cmd cmd = new TcIoTAlySPInternal_GetHistorical_Cmd(false);
                cmd.GetHistoricalInput = getHistoricalInput;
                cmd.GlobalActiveHistStreamGuid = globalActiveHistStreamGuid;

                this.InternalComm_MasterSpecific.SendHistoricalDataCmd(cmd);
            }
        }

        /// <summary>
        /// Stop, pause and continue all use the same change-state command and differ only in State;
        /// the result topic picks which stream is affected.
        /// </summary>
        public override void SendStopHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(false);
                cmd.State = InternalComm_Enums.HistoricalStreamStates.Stop;
                cmd.ResultTopic = resultTopic;

                this.InternalComm_MasterSpecific.ChangeHistStreamStateCmd(cmd);
            }
        }

        /// <summary>
        /// Cancels one stream, chosen by result topic, with CancelTypes.Single.
        /// </summary>
        public override void SendCancelHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_CancelHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_CancelHistoricalStream_Cmd(false);
                cmd.Type = InternalComm_Enums.CancelTypes.Single;
                cmd.ResultTopic = resultTopic;

                this.InternalComm_MasterSpecific.CancelHistStreamStateCmd(cmd);
            }
        }

        /// <summary>
        /// Uses the same cancel command as the single-stream case but with type All and no result
        /// topic.
        /// </summary>
        public override void SendCancelAllHistoricalStream()
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_CancelHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_CancelHistoricalStream_Cmd(false);
                cmd.Type = InternalComm_Enums.CancelTypes.All;

                this.InternalComm_MasterSpecific.CancelHistStreamStateCmd(cmd);
            }
        }

        public override void SendPauseHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(false);
                cmd.State = InternalComm_Enums.HistoricalStreamStates.Pause;
                cmd.ResultTopic = resultTopic;

                this.InternalComm_MasterSpecific.ChangeHistStreamStateCmd(cmd);
            }
        }

        public override void SendContinueHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(false);
                cmd.State = InternalComm_Enums.HistoricalStreamStates.Continue;
                cmd.ResultTopic = resultTopic;

                this.InternalComm_MasterSpecific.ChangeHistStreamStateCmd(cmd);
            }
        }

        /// <summary>
        /// Restarts a stream at the given timestamp with the user's sample time; both values are
        /// passed through unchanged.
        /// </summary>
        public override void SendRestartHistoricalStream(string resultTopic, long restartTimeStamp, long userSampleTime)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_RestartHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_RestartHistoricalStream_Cmd(false);
                cmd.ResultTopic = resultTopic;
                cmd.RestartTimeStamp = restartTimeStamp;
                cmd.UserSampleTime = userSampleTime;

                this.InternalComm_MasterSpecific.RestartHistoricalDataCmd(cmd);
            }
        }

        /// <summary>
        /// Sends new transfer limits for the stream on the given topic: sample count, package size
        /// in kilobytes and send duration in milliseconds, as the parameter names state.
        /// </summary>
        public override void SendChangeHistoricalData(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_ChangeHistorical_Cmd cmd = new TcIoTAlySPInternal_ChangeHistorical_Cmd(false);
                cmd.Topic = topic;
                cmd.MaxSmplCnt = maxSmplCnt;
                cmd.MaxPkgSize_kb = maxPkgSize_kb;
                cmd.SendDur_ms = sendDur_ms;

                this.InternalComm_MasterSpecific.SendChangeHistoricalStreamCmd(cmd);
            }
        }

        /// <summary>
        /// Start, stop and update all send the same internal record-data payload through
        /// SendRecordDataCmd; the wrapped command tells them apart. Only start fills in
        /// communication settings and optional source metadata.
        /// </summary>
        public override void SendStartRecordData(TcIoTAlySPRecordData_Cmd cmd, string commSettings, Guid recordDataGuid, TcIoTAlySPRecordSourceMetadata? sourceMetadata = null)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_RecordData_Cmd payload = new TcIoTAlySPInternal_RecordData_Cmd(false);
                payload.RecordDataCmd = cmd;
                payload.CommSettings = commSettings;
                payload.RecordDataGuid = recordDataGuid;
                payload.SourceMetadata = sourceMetadata;

                this.InternalComm_MasterSpecific.SendRecordDataCmd(payload);
            }
        }

        /// <summary>
        /// Leaves CommSettings and SourceMetadata unset; only the wrapped command and the record
        /// GUID are filled in.
        /// </summary>
        public override void SendStopRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_RecordData_Cmd payload = new TcIoTAlySPInternal_RecordData_Cmd(false);
                payload.RecordDataCmd = cmd;
                payload.RecordDataGuid = recordDataGuid;

                this.InternalComm_MasterSpecific.SendRecordDataCmd(payload);
            }
        }

        public override void SendUpdateRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_RecordData_Cmd payload = new TcIoTAlySPInternal_RecordData_Cmd(false);
                payload.RecordDataCmd = cmd;
                payload.RecordDataGuid = recordDataGuid;

                this.InternalComm_MasterSpecific.SendRecordDataCmd(payload);
            }
        }

        /// <summary>
        /// Sends a control command whose type is CancelAllRecordings; no record identifiers are
        /// included.
        /// </summary>
        public override void SendCancelAllRecordData()
        {
            if (CheckInternalComm())
            {
                // Prepare Cmd Payload
                TcIoTAlySPInternal_ControlRecordData_Cmd cmd = new TcIoTAlySPInternal_ControlRecordData_Cmd(false);
                cmd.Type = InternalComm_Enums.RecordControlTypes.CancelAllRecordings;

                this.InternalComm_MasterSpecific.SendControlRecordsDataCmd(cmd);
            }
        }

        /// <summary>
        /// Any negative ID requests a reload of all descriptions. The default -1 gives All = true
        /// with ID -1, while 5 gives All = false with ID 5; the ID is sent in both cases.
        /// </summary>
        public override void SendReloadHistStreamDesc(long historicalRecordingID_Storage = -1)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd cmd = new TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(false);
                cmd.All = historicalRecordingID_Storage < 0;
                cmd.HistoricalRecordingID = historicalRecordingID_Storage;

                this.InternalComm_MasterSpecific.SendReloadHistStreamDescCmd(cmd);
            }
        }

        public override void SendSetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            if (CheckInternalComm())
            {
                // The caller's command is wrapped as-is inside the internal command and sent
                // through the control object.
                TcIoTInternalSetHistoricalProperties_Cmd InternalCmd = new TcIoTInternalSetHistoricalProperties_Cmd(false);
                InternalCmd.SetHistoricalPropertiesCmd = cmd;
                this.InternalComm_MasterSpecific.SendSetHistoricalPropertiesCmd(InternalCmd);
            }
        }

        /// <summary>
        /// Tears down the control object and MQTT client whatever the value of disposing, then lets
        /// the base class release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            DisposeInternalComm();
            base.Dispose(disposing);
        }
    }
}
