/*
 * Connects the storage provider's cleanup side to an internal MQTT broker. It owns a
 * TcIoTCommunication_MQTT connection and an AlySPInternal_CleanupCtrl that wraps it. Outgoing
 * cleanup commands and record lists are turned into raw payloads for that control, and incoming
 * data is handed to the base class through its OnReceived… methods. Init builds both objects and
 * wires their events, while Connect, Reconnect and the per-send CheckInternalComm create or revive
 * them on demand. Disconnect and Dispose detach the handlers and null both fields, so the next use
 * starts over with Init.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients;

using TcIoTCommunication_MQTT = TwinCAT.IoT.MQTT.TcIoTCommunication_MQTT;
using ASPMqttConnectionSettings = TwinCAT.Analytics.StorageProvider.Settings.ASPMqttConnectionSettings;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.CleanupCommunication
{
    public class InternalMQTTBroker_CleanupServer : CleanupComm_Server
    {
        /// <summary>
        /// Supplied by the constructor; Init throws when it is null, and the settings and timeout
        /// properties fall back to defaults instead.
        /// </summary>
        ASPMqttConnectionSettings? _connectionSettings;
        /// <summary>
        /// Null until Init runs and again after DisposeInternalComm; that null state is what makes
        /// Connect and CheckInternalComm call Init lazily.
        /// </summary>
        private AlySPInternal_CleanupCtrl? InternalComm_CleanupCtrl;
        private TwinCAT.IoT.MQTT.TcIoTCommunication_MQTT? _communication;
        /// <summary>
        /// Serializes CheckInternalComm so concurrent senders cannot run Init or Connect on the
        /// same control twice at once.
        /// </summary>
        private object objCheckInternalCommLock = new object();

        public InternalMQTTBroker_CleanupServer(ASPMqttConnectionSettings connSettings, Guid storageGuid, ProviderSetting.DebugLogmodes logmode) : base(storageGuid, logmode)
        {
            _connectionSettings = connSettings;
        }
        public override InternalComm.Helper.Enums.CommunicationType communicationType => InternalComm.Helper.Enums.CommunicationType.InternalMQTTBroker;

        public override string CommunicationSettings
        {
            get
            {
                // Stays empty when no settings exist, so callers get an empty string rather than
                // null.
                var dummyString = string.Empty;
                if (_connectionSettings is not null)
                    _connectionSettings.Write(out dummyString);
                return dummyString;
            }
        }

        public override bool Connected
        {
            get
            {
                if (InternalComm_CleanupCtrl == null)
                    return false;
                else
                    return InternalComm_CleanupCtrl.Connected;
            }
        }

        /// <summary>
        /// Uses the configured timeout, or 60000 when no settings were supplied.
        /// </summary>
        public override long CommunicationTimeout => _connectionSettings?.CommunicationTimeout ?? 60000L;

        public void Init()
        {
            if (_connectionSettings is not null)
            {
                // Ensure no leftover internal comm/communication from previous initialization
                DisposeInternalComm();
                // Both the connection and the control get the same identifier built from
                // StorageGuid, which keeps instances for different storages distinguishable.
                _communication = new TcIoTCommunication_MQTT(_connectionSettings) { Identifier = $"InternalMQTTBroker_CleanupServer_{StorageGuid}" };
                // Set before the connection is handed to the control in its Init call.
                _communication.RetainsLeaveBehind = true;
                _communication.Trace += Communication_Traced;
                InternalComm_CleanupCtrl = new AlySPInternal_CleanupCtrl(StorageGuid);
                InternalComm_CleanupCtrl.Init(_communication, $"InternalMQTTBroker_CleanupServer_{StorageGuid}");
                InternalComm_CleanupCtrl.DataReceived += DataReceived;
                // The connection events are subscribed through the control's Communication, which
                // is the same object passed in on the previous line.
                InternalComm_CleanupCtrl.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                InternalComm_CleanupCtrl.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;
            }
            else
            {
                // Without settings no connection can be built, so the lazy callers of Init
                // (Connect and CheckInternalComm) propagate this exception.
                throw new Exception("No ConnectionSettings available");
            }
        }

        /// <summary>
        /// Runs on the thread pool because it blocks while polling for the connection.
        /// </summary>
        public override Task<bool> Connect(CancellationToken ct = default) => Task.Run(() =>
        {
            if (InternalComm_CleanupCtrl == null)
                Init();
            
            if (InternalComm_CleanupCtrl.Connected == false)
                InternalComm_CleanupCtrl.Connect();

            // Polls the underlying connection up to 30 times with 100 ms pauses, so it waits about
            // 3 seconds at most before giving up.
            for (int i = 0; i < 30;)
            {
                if (InternalComm_CleanupCtrl.Communication.Connected)
                    break;
                
                Task.Delay(100).Wait();
                i++;
            }
            // The result comes from the control, not the raw connection the loop watched, so both
            // must report connected for true.
            return InternalComm_CleanupCtrl?.Connected ?? false;
        });

        /// <summary>
        /// Retries once per second until the control is connected or the token is cancelled, and
        /// returns false on cancellation or when nothing has been initialized yet.
        /// </summary>
        public override async Task<bool> Reconnect(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (_communication == null || InternalComm_CleanupCtrl == null)
                        return false;

                    if (InternalComm_CleanupCtrl.Connected)
                        return true;

                    try
                    {
                        // A result of 0 means success; any other value is logged and retried after
                        // the delay.
                        var result = await InternalComm_CleanupCtrl.ReconnectAsync(cancellationToken);
                        if (result == 0)
                        {
                            // Endpoint notifications are registered again after a successful
                            // reconnect; without this call no data would arrive after the
                            // reconnect.
                            InternalComm_CleanupCtrl.AddEndpointNotifications();
                            return true;
                        }
                        else
                        {
                            ASP_Logging.LogServiceDebug($"InternalComm Cleanup | {StorageGuid}: ReConnect failed (Result:{result}). Retrying...", "");
                            
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the general catch below cannot swallow cancellation and keep
                        // looping; the outer catch turns it into a false result.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogServiceDebug($"InternalComm Cleanup | {StorageGuid}: Reconnect exception: {ex.Message}. Retrying...", "");
                    }
                    // Cancellation during this wait also throws and ends the loop through the
                    // outer catch.
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
            return false;
        }

        public override Task Disconnect() => Task.Run(() =>
        {
            if (InternalComm_CleanupCtrl is not null)
            {
                // Notifications are removed while the control still exists; DisposeInternalComm
                // then releases it and nulls the field.
                InternalComm_CleanupCtrl.DeleteNotification();
                InternalComm_CleanupCtrl.DataReceived -= DataReceived;
            }
            DisposeInternalComm();
        });

        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            OnCommClientConnectionClosed(sender, e);
        }

        private void CommClient_ConnectionEstablished(object sender, EventArgs e)
        {
            OnCommClientConnectionEstablished(sender, e);
        }

        private void Communication_Traced(object? sender, IoT.TcIoTTraceEventArgs e)
        {
            HandleCommunicationTrace(e.ToInternalTraceEventArgs());
        }

        private bool CheckInternalComm()
        {
            // All Send methods and DeleteSlaveInstanceDescription go through here, so the first
            // send after a disconnect re-runs Init and Connect.
            lock (objCheckInternalCommLock)
            {
                if (InternalComm_CleanupCtrl == null)
                    Init();

                if (InternalComm_CleanupCtrl.Connected == false)
                    InternalComm_CleanupCtrl.Connect();
                // A false result makes the callers skip their send without an error.
                return InternalComm_CleanupCtrl != null ? InternalComm_CleanupCtrl.Connected : false;
            }
        }

        private void DisposeInternalComm()
        {
            // The control and the raw connection are released in separate try blocks, so a failure
            // disposing one is logged and the other is still released.
            try
            {
                if (InternalComm_CleanupCtrl != null)
                {
                    InternalComm_CleanupCtrl.DataReceived -= DataReceived;
                    if (InternalComm_CleanupCtrl.Communication != null)
                    {
                        InternalComm_CleanupCtrl.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                        InternalComm_CleanupCtrl.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                    }
                    InternalComm_CleanupCtrl.Dispose();
                    InternalComm_CleanupCtrl = null;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError($"InternalComm Cleanup Disposed: {ex.Message}", $"{ex.StackTrace}");
            }
            try
            {
                if (_communication != null)
                {
                    _communication.Trace -= Communication_Traced;
                    // Trace is unhooked before disposal so a disposed connection can no longer
                    // reach this instance's trace handler.
                    _communication?.Dispose();
                    _communication = null;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError($"Internal Cleanup MQTT Communication Disposed: {ex.Message}", $"{ex.StackTrace}");
            }
        }

        private void DataReceived(object sender, AlySPSlaveDataEventArgs e)
        {
            switch (e.Type)
            {
                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedCleanupDesc:
                    // The identifier is the second-to-last topic segment: for "…/<guid>/Cleanup"
                    // it is the "<guid>" part.
                    var parts = e.Notification.Split('/');
                    // The parse result is ignored, so a malformed segment still yields an event
                    // with the default Guid.
                    _ = Guid.TryParse(parts[parts.Length - 2], out var identifier);
                    // An empty payload produces an event that carries only the identifier, without
                    // description or internal info.
                    if (e.Data == null || e.Data.Length == 0)
                    {
                        OnReceivedCleanupDesc(this, new CleanupDescEventArgs(identifier));
                        break;
                    }
                    var cleanup_desc = new AlySPCleanup_InternalDesc(e.Data);
                    OnReceivedCleanupDesc(this, new CleanupDescEventArgs(cleanup_desc.CleanupDesc, cleanup_desc.ToInternalInfo()));
                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedSlaveMessage:
                    // The message id is the last topic segment, so "…/Messages/42" gives 42, and a
                    // non-numeric segment gives 0.
                    _ = int.TryParse(e.Notification.Split('/').Last(), out var messageId);
                    if (e.EmptyData)
                    {
                        OnReceivedCleanupMessage(this, new CleanupMessageEventArgs(messageId));
                        break;
                    }
                    var cleanupMsg = new TcIoTAlySP_InternalMsg(e.Data);
                    OnReceivedCleanupMessage(this, new CleanupMessageEventArgs(messageId, cleanupMsg.Severity, cleanupMsg.Message));
                    break;

                case AlySPSlaveDataEventArgs.SlaveDataType.ReceivedCleanupSlaveDesc:
                    if (e.EmptyData)
                    {
                        // An empty slave description produces an event with no timestamp, status
                        // or message.
                        OnReceivedSlaveDesc(this, new SlaveDescEventArgs());
                        break;
                    }
                    var slave_desc = new AlysSPSlave_InternalDesc(e.Data);
                    OnReceivedSlaveDesc(this, new SlaveDescEventArgs(slave_desc.Timestamp, slave_desc.Status, slave_desc.StatusMessage));
                    break;

                // Other data types are ignored here.
                default:
                    break;
            }
        }

        public override void SendConfigureCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            // If the link cannot be established, the command is dropped silently and the caller
            // gets no signal.
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                TcIoTAlySPInternal_ConfigureCleanup_Cmd config_cleanup_cmd = new(cmd, internalInfo);
                InternalComm_CleanupCtrl.SendConfigureCleanupCmd(config_cleanup_cmd.RawData);
            }
        }

        public override void SendStartCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                TcIoTAlySPInternal_StartCleanup_Cmd start_cleanup_cmd = new(cmd, internalInfo);
                InternalComm_CleanupCtrl.SendStartCleanupCmd(start_cleanup_cmd.RawData);
            }
        }

        public override void SendStopCleanup(Guid cleanupKey)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                // Stop, delete and acknowledge commands carry only the key and are built with
                // encrypted false, matching the other internal payloads here.
                TcIoTAlySPInternal_StopCleanup_Cmd stop_cleanup_cmd = new(encrypted: false)
                {
                    CleanupKey = cleanupKey
                };
                InternalComm_CleanupCtrl.SendStopCleanupCmd(stop_cleanup_cmd.RawData);
            }
        }

        public override void SendDeleteCleanup(Guid cleanupKey)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                TcIoTAlySPInternal_DeleteCleanup_Cmd delete_cleanup_cmd = new(encrypted: false)
                {
                    CleanupKey = cleanupKey
                };
                InternalComm_CleanupCtrl.SendDeleteCleanupCmd(delete_cleanup_cmd.RawData);
            }
        }

        public override void SendUpdateCleanup(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                TcIoTAlySPInternal_UpdateCleanup_Cmd update_cleanup_cmd = new(cmd, internalInfo);
                InternalComm_CleanupCtrl.SendUpdateCleanupCmd(update_cleanup_cmd.RawData);
            }
        }

        public override void SendPublishAck(Guid cleanupKey, string resultTopic, bool acknowledged = true)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                TcIoTAlySPInternal_PublishAckCleanup_Cmd ack_cmd = new(encrypted: false)
                {
                    CleanupKey = cleanupKey,
                    ResultTopic = resultTopic,
                    Acknowledged = acknowledged
                };
                InternalComm_CleanupCtrl.SendPublishAckCmd(ack_cmd.RawData);
            }
        }

        /// <summary>
        /// A null collection is sent as an empty list, so the receiver always gets a list and never
        /// a missing one.
        /// </summary>
        public override void SendActiveRecords(IReadOnlyCollection<long>? activeRecords)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                var internalActiveRecords = new AlySPActiveRecords_InternalDesc(encrypted: false)
                {
                    ActiveRecords = activeRecords?.ToList() ?? new List<long>()
                };
                InternalComm_CleanupCtrl.SendActiveRecordsDescription(internalActiveRecords.RawData);
            }
        }

        public override void SendAvailableRecordings(IReadOnlyCollection<long>? availableRecordings)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                var internalAvailableRecords = new AlySPAvailableRecordings_InternalDesc(encrypted: false)
                {
                    AvailableRecordings = availableRecordings?.ToList() ?? new List<long>()
                };
                InternalComm_CleanupCtrl.SendAvailableRecordingsDescription(internalAvailableRecords.RawData);
            }
        }

        public override int DeleteSlaveInstanceDescription()
        {
            // Sends an empty payload as the slave instance description and returns the control's
            // result, or -1 when no connection could be made.
            return CheckInternalComm() ? InternalComm_CleanupCtrl.SendSlaveInstanceDescription(new byte[] { }) : -1;
        }

        public override void SendPing(bool ping)
        {
            bool communicationIsOk = CheckInternalComm();
            if (communicationIsOk)
            {
                InternalComm_CleanupCtrl.SendClientSpecificPing(ping);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The internal communication is released before base disposal.
            DisposeInternalComm();
            base.Dispose(disposing);
        }
    }
}
