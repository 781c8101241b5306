/*
 * Bridges the storage master's slave-communication contract onto an internal MQTT link. An
 * AlySPInternalMaster_StorageCtrl, built over a TcIoTCommunication_MQTT client, carries outgoing
 * commands and delivers incoming data notifications. Initialize creates that controller, waits
 * briefly for the connection, hooks its events and registers notifications. DataReceived then
 * decodes each payload by type and raises the matching base-class event. Every Send method first
 * calls CheckInternalComm, which runs Initialize lazily under a lock when no controller exists,
 * then wraps its arguments in a command object for the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Descriptions;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Commands;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commands;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Communication.Connection;
using TwinCAT.Analytics.StorageProvider.Communications;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

using TwinCAT.IoT.Communication;
using Logging;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker
{
    /// <summary>
    /// Holds at most one controller at a time; Initialize replaces it and Dispose clears it.
    /// </summary>
    public class InternalMQTTBroker_MasterSpecified : StorageSlaveCommunication_Master_Specified
    {
        /// <summary>
        /// Used to build a fresh MQTT client on every Initialize and serialized on demand by
        /// CommunicationSettings.
        /// </summary>
        IMqttConnectionSettings ConnSettings;
        /// <summary>
        /// Null until Initialize succeeds and again after Dispose; Connected and every Send method
        /// test this field first.
        /// </summary>
        AlySPInternalMaster_StorageCtrl InternalComm_MasterSpecific = null; 
        /// <summary>
        /// Serializes the lazy initialization in CheckInternalComm so concurrent senders create one
        /// controller; direct calls to Initialize do not take this lock.
        /// </summary>
        private object objCheckInternalCommLock = new object();
        /// <summary>
        /// Handed to the controller on every Initialize and exposed unchanged through StorageGuid.
        /// </summary>
        private Guid _StorageGuid;

        /// <summary>
        /// Only stores the arguments; no connection exists until Initialize runs, either directly
        /// or through the first Send call.
        /// </summary>
        public InternalMQTTBroker_MasterSpecified(IMqttConnectionSettings connSettings, Guid storageGuid)
        {
            this.ConnSettings = connSettings;
            this._StorageGuid = storageGuid;
        }

        /// <summary>
        /// Fixed identifier for this transport, independent of the settings.
        /// </summary>
        public override string CommunicationType
        {
            get
            {
                return "InternalMQTTBroker";
            }
        }

        /// <summary>
        /// Produced by the settings' own Write method, so the format is whatever that serializer
        /// emits.
        /// </summary>
        public override string CommunicationSettings
        {
            get
            {
                string str;
                ConnSettings.Write(out str);
                return str;
            }
        }

        /// <summary>
        /// Reports false while no controller exists; otherwise the controller's own state is
        /// returned.
        /// </summary>
        public override bool Connected
        {
            get
            {
                if (InternalComm_MasterSpecific == null)
                {
                    return false;
                }
                return InternalComm_MasterSpecific.Connected;
            }
        }

        public override Guid StorageGuid
        {
            get
            {
                return _StorageGuid;
            }
        }

        /// <summary>
        /// Can be called again: an existing controller is disposed before a new one is created, so
        /// each call yields a fresh MQTT client.
        /// </summary>
        public async override Task Initialize()
        {
            if (ConnSettings != null)
            {
                if (InternalComm_MasterSpecific != null)
                {
                    InternalComm_MasterSpecific.Dispose();
                }

                // A new MQTT client is created here from the stored settings rather than reusing
                // an earlier one.
                InternalComm_MasterSpecific = new AlySPInternalMaster_StorageCtrl(new TcIoTCommunication_MQTT(ConnSettings), StorageGuid);


                // Polls at most 30 times at 100 ms, about 3 seconds in total. If the link is still
                // down afterwards, execution continues anyway without an error.
                for (int waitCounter = 0; !InternalComm_MasterSpecific.Communication.Connected && waitCounter < 30; waitCounter++)
                {
                    // Let the Run-Thread work
                    await Task.Delay(100);
                }


                // Handlers are attached to the new controller only; those on a disposed
                // predecessor are not removed here.
                InternalComm_MasterSpecific.DataReceived += DataReceived;
                InternalComm_MasterSpecific.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                InternalComm_MasterSpecific.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;

                // Registered after DataReceived is hooked, so notifications arriving in response
                // reach the dispatcher.
                InternalComm_MasterSpecific.AddNotifications();

            }
            else
            {
                // Without settings no controller can be built, and the error also reaches Send
                // callers through CheckInternalComm.
                throw (new Exception("No ConnectionSettings available"));
            }
        }

        /// <summary>
        /// Removes the notifications and the data handler but keeps the controller and its
        /// connection handlers; use Dispose to release the controller.
        /// </summary>
        public override void Disconnect()
        {
            if (InternalComm_MasterSpecific != null)
            {
                InternalComm_MasterSpecific.DeleteNotification();

                InternalComm_MasterSpecific.DataReceived -= DataReceived;
            }
        }

        /// <summary>
        /// Blocks synchronously on Initialize when no controller exists. It does not check
        /// Connected, so commands are handed to a controller whose link may still be down. Any
        /// exception from Initialize propagates to the calling Send method.
        /// </summary>
        private bool CheckInternalComm()
        {
            lock (objCheckInternalCommLock)
            {
                if (InternalComm_MasterSpecific == null)
                {
                    Initialize().GetAwaiter().GetResult();
                }

                return InternalComm_MasterSpecific != null;
            }
        }

        /// <summary>
        /// Delegates to the controller; does nothing when no controller exists.
        /// </summary>
        public override void CleanCommunication()
        {
            if (InternalComm_MasterSpecific != null)
            {
                InternalComm_MasterSpecific.CleanStorageConnection();
            }
        }

        /// <summary>
        /// Clearing the field makes Connected return false and lets the next Send call re-create
        /// the controller through CheckInternalComm.
        /// </summary>
        public override void Dispose()
        {
            if (InternalComm_MasterSpecific != null)
            {
                InternalComm_MasterSpecific.Dispose();
                InternalComm_MasterSpecific = null;
            }
        }

        /// <summary>
        /// Forwards the controller's connection loss to the base-class event with the original
        /// sender.
        /// </summary>
        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            OnCommClientConnectionClosed(sender, e);
        }

        /// <summary>
        /// Forwards connection establishment to the base class unchanged.
        /// </summary>
        private void CommClient_ConnectionEstablished(object sender, EventArgs e)
        {
            OnCommClientConnectionEstablished(sender, e);
        }

        /// <summary>
        /// Routes each notification by its type to one base-class event. Types not listed are
        /// ignored. A null payload still raises its event, with empty or null content, so listeners
        /// can treat it as a cleared value.
        /// </summary>
        private void DataReceived(object sender, AlySPStorageSlaveDataEventArgs e)
        {
            switch (e.Type)
            {
                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStorageDesc:

                    // A null payload raises the event with default arguments instead of decoding a
                    // description.
                    if (e.Data == null)
                    {
                        OnReceivedStorageDesc(sender, new StorageDescEventArgs());
                    }
                    else
                    {
                        AlysSPSlave_InternalDesc slaveDesc = new AlysSPSlave_InternalDesc(e.Data);

                        OnReceivedStorageDesc(sender, new StorageDescEventArgs(slaveDesc.Timestamp, slaveDesc.Status, slaveDesc.StatusMessage));
                    }
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedHistStreamDesc:

                    // The stream ID comes from the topic segment that starts with "Stream_": for
                    // "a/Stream_12/b" the segment "Stream_12" yields 12. A non-numeric suffix
                    // leaves 0, and a topic without such a segment makes First throw.
                    int histID; int.TryParse(e.Notification.Split('/').First(s => s.StartsWith("Stream_")).Split('_').Last(), out histID);

                    if (e.Data == null)
                    {
                        // The ID is still reported with a null description, so listeners learn
                        // which stream lost its data.
                        OnReceivedHistStreamDesc(sender, new HistoricalStreamDescEventArgs(histID, null));
                    }
                    else
                    {
                        AlysSPHistoricalStream_InternalDesc histStreamDesc = new AlysSPHistoricalStream_InternalDesc(e.Data);

                        OnReceivedHistStreamDesc(sender, new HistoricalStreamDescEventArgs(histID, histStreamDesc.HistStreamDesc));
                    }
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStreamDescription:

                    // Same topic parsing as for historical streams: "x/Stream_3/y" gives 3.
                    int streamID; int.TryParse(e.Notification.Split('/').First(s => s.StartsWith("Stream_")).Split('_').Last(), out streamID);

                    // A null payload passes a null device description; otherwise the raw bytes are
                    // decoded into TcIoTDevice_Desc.
                    OnReceivedStreamDesc(sender, new StreamDescEventArgs(streamID, e.Data==null?null: new TwinCAT.IoT.Communication.PayLoad.TcIoTDevice_Desc(e.Data)));
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStreamSymbolInfo:

                    // Same parsing again; the raw payload is forwarded without decoding.
                    int streamId; int.TryParse(e.Notification.Split('/').First(s => s.StartsWith("Stream_")).Split('_').Last(), out streamId);

                    OnReceivedStreamSymbolInfo(sender, new StreamSymbolInfoEventArgs(streamId, e.Data));
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedActiveRecordings:

                    if (e.Data == null)
                    {
                        // A null payload is reported as an empty recording list tagged EmptyUpdate
                        // rather than as null.
                        OnReceivedactiveRecordings(sender, new ActiveRecordingsEventArgs(new List<TcIoTAlySPRecordData_Desc.Record>(), RecordDataUpdateType.EmptyUpdate));
                    }
                    else
                    {
                        AlySPRecordData_InternalDesc recordData = new AlySPRecordData_InternalDesc(e.Data);

                        // The update type comes from the payload itself, so the listener decides
                        // how to merge the list.
                        OnReceivedactiveRecordings(sender, new ActiveRecordingsEventArgs(recordData.Recordings, recordData.UpdateType));
                    }
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStorageStatistics:

                    // A null payload yields event arguments holding null statistics.
                    OnReceivedStorageStatistics(sender, new StorageStatisticsEventArgs(e.Data==null?null:new SlaveStatisticInfo(e.Data)));
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedStorageMessage:

                    // The message ID is the last topic segment: "x/Msg/7" gives 7; a non-numeric
                    // segment leaves 0.
                    int messageID; int.TryParse(e.Notification.Split('/').Last(), out messageID);
                    TcIoTAlySP_InternalMsg message = e.Data==null?null:new TcIoTAlySP_InternalMsg(e.Data);

                    // Without a payload, severity 0 and an empty text are reported under the
                    // parsed ID.
                    OnReceivedStorageMessage(sender, new StorageMessageEventArgs(messageID, message == null ? 0 : message.Severity, message == null ? "" : message.Message));
                    break;

                case AlySPStorageSlaveDataEventArgs.SlaveData_Type.ReceivedActiveHistoricalStream:

                    if (e.Data == null)
                    {
                        // A null payload is reported as an empty list of active historical
                        // streams.
                        OnReceivedActiveHistoricalStream(sender, new ActivehistoricalStreamEventArgs(new List<HistoricalStream>()));
                    }
                    else
                    {
                        AlySPActiveHistoricalStream_InternalDesc activeHistStreamsHolder = new AlySPActiveHistoricalStream_InternalDesc(e.Data);

                        OnReceivedActiveHistoricalStream(sender, new ActivehistoricalStreamEventArgs(activeHistStreamsHolder.ActiveHistoricalStreams));
                    }
                    break;
            }
        }

        /// <summary>
        /// Like every Send method, does nothing further if CheckInternalComm returns false; no
        /// result is returned to the caller.
        /// </summary>
        public override void SendDeleteHistoricalStream(long historicalRecordingID_Storage)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_DeleteHistRecording_Cmd deleteHistCmd = new TcIoTAlySPInternal_DeleteHistRecording_Cmd() { HistoricalRecordingID = historicalRecordingID_Storage };

                InternalComm_MasterSpecific.SendDeleteHistoricalStreamCmd(deleteHistCmd);
            }
        }

        /// <summary>
        /// The ID list is passed into the command as given, with no copying or validation here.
        /// </summary>
        public override void SendDeleteRecords(List<long> recordIDs)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_DeleteRecords_Cmd deleteHistCmd = new TcIoTAlySPInternal_DeleteRecords_Cmd() { RecordIDs = recordIDs };

                InternalComm_MasterSpecific.SendDeleteRecordsCmd(deleteHistCmd);
            }
        }

        /// <summary>
        /// The flag is wrapped in a ping description, not in a command type.
        /// </summary>
        public override void SendPing(bool ping)
        {
            if (CheckInternalComm())
            {
                AlySPPing_InternalDesc pingHolder = new AlySPPing_InternalDesc { Ping = ping };

                InternalComm_MasterSpecific.SendPing(pingHolder);
            }
        }

        /// <summary>
        /// The global stream GUID travels with the request so later notifications can be matched to
        /// it.
        /// </summary>
        public override void SendStartHistoricalData(GetHistoricalStreamInput getHistoricalInput, Guid globalActiveHistStreamGuid)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_GetHistorical_Cmd getHistorical_Cmd = new TcIoTAlySPInternal_GetHistorical_Cmd() { GetHistoricalInput = getHistoricalInput, GlobalActiveHistStreamGuid = globalActiveHistStreamGuid };

                InternalComm_MasterSpecific.SendHistoricalDataCmd(getHistorical_Cmd);
            }
        }

        /// <summary>
        /// Stopping is expressed as a state change to Canceled for one result topic, unlike
        /// SendCancelHistoricalStream, which uses the cancel command.
        /// </summary>
        public override void SendStopHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd changeHistStreamState_Cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd()
                {
                    State = HistoricalStreamStates.Canceled,
                    ResultTopic = resultTopic
                };

                InternalComm_MasterSpecific.ChangeHistStreamStateCmd(changeHistStreamState_Cmd);
            }
        }

        /// <summary>
        /// Cancels one stream identified by its result topic, using the SingleStream cancel type.
        /// </summary>
        public override void SendCancelHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_CancelHistoricalStream_Cmd cancelHistStreamState_Cmd = new TcIoTAlySPInternal_CancelHistoricalStream_Cmd()
                {
                    Type = CancelTypes.SingleStream,
                    ResultTopic = resultTopic
                };

                InternalComm_MasterSpecific.CancelHistStreamStateCmd(cancelHistStreamState_Cmd);
            }
        }

        /// <summary>
        /// Uses the same cancel command with AllStreams and no result topic.
        /// </summary>
        public override void SendCancelAllHistoricalStream()
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_CancelHistoricalStream_Cmd cancelHistStreamState_Cmd = new TcIoTAlySPInternal_CancelHistoricalStream_Cmd()
                {
                    Type = CancelTypes.AllStreams
                };

                InternalComm_MasterSpecific.CancelHistStreamStateCmd(cancelHistStreamState_Cmd);
            }
        }

        /// <summary>
        /// Pausing and continuing reuse the state-change command with only the target state
        /// differing.
        /// </summary>
        public override void SendPauseHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd changeHistStreamState_Cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd()
                {
                    State = HistoricalStreamStates.Paused,
                    ResultTopic = resultTopic
                };

                InternalComm_MasterSpecific.ChangeHistStreamStateCmd(changeHistStreamState_Cmd);
            }
        }

        /// <summary>
        /// Running is the state sent to resume a paused stream.
        /// </summary>
        public override void SendContinueHistoricalStream(string resultTopic)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd changeHistStreamState_Cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd()
                {
                    State = HistoricalStreamStates.Running,
                    ResultTopic = resultTopic
                };

                InternalComm_MasterSpecific.ChangeHistStreamStateCmd(changeHistStreamState_Cmd);
            }
        }

        /// <summary>
        /// All three values are forwarded unchanged; no range checks happen here.
        /// </summary>
        public override void SendRestartHistoricalStream(string resultTopic, long restartTimeStamp, long userSampleTime)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_RestartHistoricalStream_Cmd restartHistStreamCmd = new TcIoTAlySPInternal_RestartHistoricalStream_Cmd()
                {
                    ResultTopic = resultTopic,
                    RestartTimeStamp = restartTimeStamp,
                    UserSampleTime = userSampleTime
                };

                InternalComm_MasterSpecific.RestartHistoricalDataCmd(restartHistStreamCmd);
            }
        }

        /// <summary>
        /// Sample count, package size and send duration are forwarded as given for the stream named
        /// by topic.
        /// </summary>
        public override void SendChangeHistoricalData(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ChangeHistorical_Cmd restartHistStreamCmd = new TcIoTAlySPInternal_ChangeHistorical_Cmd()
                {
                    Topic = topic,
                    MaxSmplCnt = maxSmplCnt,
                    MaxPkgSize_kb = maxPkgSize_kb,
                    SendDur_ms = sendDur_ms
                };

                InternalComm_MasterSpecific.SendChangeHistoricalStreamCmd(restartHistStreamCmd);
            }
        }

        /// <summary>
        /// Starting a recording carries the connection settings the recorder is to use, alongside
        /// the record command and its GUID.
        /// </summary>
        public override void SendStartRecordData(TcIoTAlySPRecordData_Cmd cmd, ASPMqttConnectionSettings connSettings, Guid recordDataGuid)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_RecordData_Cmd recordCmd = new TcIoTAlySPInternal_RecordData_Cmd()
                {
                    RecordDataCmd = cmd,
                    ConnSettings = connSettings,
                    RecordDataGuid = recordDataGuid
                };

                InternalComm_MasterSpecific.SendRecordDataCmd(recordCmd);
            }
        }

        /// <summary>
        /// Stopping reuses the same command type without connection settings; the action is taken
        /// from the supplied command.
        /// </summary>
        public override void SendStopRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_RecordData_Cmd recordCmd = new TcIoTAlySPInternal_RecordData_Cmd()
                {
                    RecordDataCmd = cmd,
                    RecordDataGuid = recordDataGuid
                };

                InternalComm_MasterSpecific.SendRecordDataCmd(recordCmd);
            }
        }

        /// <summary>
        /// Issues one control command of type DeleteAll; no record IDs are involved.
        /// </summary>
        public override void SendCancelAllRecordData()
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ControlRecordData_Cmd controlCmd = new TcIoTAlySPInternal_ControlRecordData_Cmd()
                {
                    Type = RecordControlTypes.DeleteAll
                };

                InternalComm_MasterSpecific.SendControlRecordsDataCmd(controlCmd);
            }
        }


        /// <summary>
        /// A negative ID, including the default -1, sets All to true; the ID is sent either way.
        /// For -1, All is true and ID -1 is sent; for 5, All is false and ID 5 is sent.
        /// </summary>
        public override void SendReloadHistStreamDesc(long historicalRecordingID_Storage = -1)
        {
            if (CheckInternalComm())
            {
                TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd deleteHistCmd = new TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd()
                {
                    All = historicalRecordingID_Storage < 0,
                    HistoricalRecordingID = historicalRecordingID_Storage
                };

                InternalComm_MasterSpecific.SendReloadHistStreamDescCmd(deleteHistCmd);
            }
        }

        /// <summary>
        /// The public properties command is wrapped unchanged in the internal command type.
        /// </summary>
        public override void SendSetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            if (CheckInternalComm())
            {
                TcIoTInternalSetHistoricalProperties_Cmd setHistCmd = new TcIoTInternalSetHistoricalProperties_Cmd()
                {
                    SetHistoricalPropertiesCmd = cmd
                };


                InternalComm_MasterSpecific.SendSetHistoricalPropertiesCmd(setHistCmd);
            }
        }
    }
}
