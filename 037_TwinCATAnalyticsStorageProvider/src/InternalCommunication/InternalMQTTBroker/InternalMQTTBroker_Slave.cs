/*
 * Connects a storage slave to an internal MQTT broker and adapts the base slave communication
 * class to it. TryConnect builds an internal slave on the Communication object, waits for it to
 * connect, hooks its events, then adds a statistics client and a listener for external commands on
 * the same main topic. Incoming commands are decoded from payload bytes and forwarded to the base
 * class On… methods. Send and Delete methods publish through the internal slave or through one
 * historical stream client per stream index, kept in a dictionary that Initialize creates. A
 * result of 0 means success throughout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.IoT.MQTT;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.IoT.Definition;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Descriptions;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.IoT.Communication;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker
{
    public class InternalMQTTBroker_Slave : StorageSlaveCommunication_Slave_Base
    {
        #region private Members
        /// <summary>
        /// Built in the settings constructor and exposed through DefaultTcIoTCommunication. Apart
        /// from that property, this class only reads it there.
        /// </summary>
        private TcIoTCommunication_MQTT DefaultCommunication;
        /// <summary>
        /// Carries all traffic of this class. It is handed to the internal slave and to the
        /// external command listener, and the statistics and stream clients use the internal
        /// slave's Communication. It stays null when the parameterless constructor is used.
        /// </summary>
        private TcIoTCommunication_MQTT Communication;
        /// <summary>
        /// Passed to the external command listener when TryConnect creates it.
        /// </summary>
        private TcIoTClientInstanceFactory ClientFactory = new TcIoTClientInstanceFactory();
        /// <summary>
        /// Null until TryConnect runs. Connected, Disposed and every send method read through it,
        /// so these need TryConnect to have been called first.
        /// </summary>
        private AlySPInternalSlave InternalCommSlave;
        /// <summary>
        /// Listens for commands sent from outside the storage, on the internal slave's main topic.
        /// </summary>
        private TcAlyStorageProviderInstanceServer ExternalCmdsCommSlave;
        /// <summary>
        /// Maps a stream index to the client that publishes that stream's device description,
        /// stream description and symbol info. It is null until Initialize runs, so any Send or
        /// Delete call by index before then throws.
        /// </summary>
        private Dictionary<long, AlySPInternalHistoricalStreamClient> HistStreamClientList = null;
        /// <summary>
        /// Created in TryConnect once the internal slave is connected. SendStatistic needs it.
        /// </summary>
        private StorageSlaveStatisticsClient StorageSlaveStatisticsClient;
        /// <summary>
        /// Holds the running background reconnect of the external command listener, so a second
        /// close event does not start a parallel retry while one is still running.
        /// </summary>
        private Task _reconnectTask;
        #endregion
        #region public Constructors
        /// <summary>
        /// Leaves both communication objects null. TryConnect and CommunicationTimeout need the
        /// settings constructor.
        /// </summary>
        public InternalMQTTBroker_Slave() : base()
        {
        }
        /// <summary>
        /// Parses the same connection string twice, so the default and working communication
        /// objects are separate instances with equal settings. Only the working one gets
        /// RetainsLeaveBehind set.
        /// </summary>
        public InternalMQTTBroker_Slave(String connSettings, Guid storageGuid) : base(connSettings, storageGuid)
        {
            DefaultCommunication = new TcIoTCommunication_MQTT(ConnectionSettings.FromString(ConnSettings));

            Communication = new TcIoTCommunication_MQTT(ConnectionSettings.FromString(ConnSettings));
            Communication.RetainsLeaveBehind = true;
        }
        #endregion
        #region public Properties
        public override string CommunicationType
        {
            get
            {
                return "InternalMQTTBroker";
            }
        }
        public override TwinCAT.IoT.MQTT.TcIoTCommunication_MQTT DefaultTcIoTCommunication { get => DefaultCommunication; }
        /// <summary>
        /// Reports false before TryConnect has created the internal slave, and afterwards follows
        /// that slave's own state.
        /// </summary>
        public override bool Connected
        {
            get
            {
                if (InternalCommSlave == null)
                    return false;
                else
                    return InternalCommSlave.Connected;
            }
        }
        public override bool Disposed
        {
            get
            {
                // This reports true once the internal slave no longer holds a Communication object,
                // and false before TryConnect has created the slave.
                if (InternalCommSlave == null)
                    return false;
                else
                    return InternalCommSlave.Communication == null;
            }
        }
        /// <summary>
        /// Reads the timeout from the working communication's settings. This throws if the
        /// parameterless constructor was used.
        /// </summary>
        public override long CommunicationTimeout
        {
            get
            {
                return Communication.Settings.CommunicationTimeout;
            }
        }
        #endregion

        #region publich Methods
        /// <summary>
        /// Creates the empty per-index client dictionary on a pool thread and always reports true.
        /// It must complete before any Send or Delete method that takes a stream index.
        /// </summary>
        public override Task<Boolean> Initialize()
        {
            return Task.Run(() =>
            {
                HistStreamClientList = new Dictionary<long, AlySPInternalHistoricalStreamClient>();
                return true;
            });
        }
        /// <summary>
        /// Detaches every handler that TryConnect attached. Each slave has its own try block, so a
        /// failure on the internal side still lets the external listener be cleaned up. Only the
        /// external listener is disposed here.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (InternalCommSlave != null)
                {
                    InternalCommSlave.ServiceReceived -= StorageSlaveClient_ServiceReceived;
                    if (InternalCommSlave.Communication != null)
                    {
                        InternalCommSlave.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                        InternalCommSlave.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug("Storage \"InternalCommSlave\" could not be disposed. - " + ex.Message, "");
            }
            try
            {
                if (ExternalCmdsCommSlave != null)
                {
                    ExternalCmdsCommSlave.ServiceReceived -= StorageProviderServerClient_ServiceReceived;
                    if (ExternalCmdsCommSlave.Communication != null)
                    {
                        ExternalCmdsCommSlave.Communication.ConnectionClosed -= CommClient_ConnectionClosed_ExternalCommand;
                    }
                    ExternalCmdsCommSlave.Dispose();
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug("Storage \"ExternalCmdsCommSlave\" could not be disposed. - " + ex.Message, "");
            }
        }
        /// <summary>
        /// Connects in a fixed order: internal slave first, then its event handlers, then the
        /// statistics client, then the external command listener. Returns false when the internal
        /// slave does not connect or when anything throws. If only the external listener fails to
        /// connect, it still returns true.
        /// </summary>
        public async override Task<bool> TryConnect(CancellationToken ct)
        {
            try
            {
                this.InternalCommSlave = new AlySPInternalSlave(this.Communication, this.StorageGuid);

                // Polls up to 30 times with a 100 ms pause, so about 3 seconds pass before giving
                // up. The cancellation token is not consulted here.
                Int32 waitCounter = 0;
                while (!InternalCommSlave.Communication.Connected && waitCounter < 30)
                {
                    await Task.Delay(100);
                    waitCounter++;
                }

                if (!InternalCommSlave.Communication.Connected)
                {
                    ASP_Logging.LogStorageError("Internal Client could not connect", "");
                    return false;
                }

                // The handlers are attached only after the connection is confirmed. A failed
                // attempt therefore leaves no subscriptions behind, and Dispose has nothing to
                // detach.
                this.InternalCommSlave.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                this.InternalCommSlave.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;
                this.InternalCommSlave.ServiceReceived += StorageSlaveClient_ServiceReceived;
                this.InternalCommSlave.AddSlaveServiceNotification();

                // Publishes statistics under the internal slave's main topic, over the same
                // communication object.
                this.StorageSlaveStatisticsClient = new StorageSlaveStatisticsClient(
                    this.InternalCommSlave.MainTopic,
                    this.StorageGuid,
                    this.InternalCommSlave.Communication,
                    true
                );

                this.ExternalCmdsCommSlave = new TcAlyStorageProviderInstanceServer(ClientFactory);

                // Main topic and flags are set before Init, and Init receives the same
                // Communication object that was given to the internal slave.
                this.ExternalCmdsCommSlave.MainTopic = this.InternalCommSlave.MainTopic;
                this.ExternalCmdsCommSlave.Flags = IotClientFlags.StateChangesAreError;

                this.ExternalCmdsCommSlave.Init(this.Communication);
                // Same budget as the first wait: 30 polls of 100 ms.
                waitCounter = 0;
                while (!this.ExternalCmdsCommSlave.Communication.Connected && waitCounter < 30)
                {
                    await Task.Delay(100);
                    waitCounter++;
                }

                if (!this.ExternalCmdsCommSlave.Communication.Connected)
                {
                    ASP_Logging.LogStorageError("Storage could not be initialized to listen for external commands", "");
                    // Internal communication is up at this point, so the method reports success.
                    // The external command handlers and notifications are simply never registered.
                    return true;
                }

                this.ExternalCmdsCommSlave.Communication.ConnectionClosed += CommClient_ConnectionClosed_ExternalCommand;
                this.ExternalCmdsCommSlave.ServiceReceived += StorageProviderServerClient_ServiceReceived;
                // Subscribes to historical control commands addressed to this storage, identified
                // by its GUID as a string.
                this.ExternalCmdsCommSlave.AddHistoricalControlServiceNotifications(this.StorageGuid.ToString());
                return true;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error Connecting internal MQTT Client: " + ex.Message, "");
                return false;
            }
        }
        /// <summary>
        /// Loops until the internal link is back, the token is cancelled, or the internal slave has
        /// no communication object. It returns true right away if the slave is already connected. A
        /// throwaway instance first probes the broker once per second. Only after that probe
        /// connects is the real communication reconnected, and a nonzero reconnect result starts
        /// another round. This dereferences InternalCommSlave, so TryConnect must have run.
        /// </summary>
        public async override Task<bool> Reconnect(CancellationToken cancellationToken)
        {
            Boolean connSuccessful = false;
            while (true)
            {
                try
                {
                    if (this.InternalCommSlave.Communication != null)
                    {
                        if (this.InternalCommSlave.Connected) return true;
                        // The probe instance is disposed when the block ends. Its only job is to
                        // prove the broker accepts connections before the shared communication is
                        // touched.
                        using (ITcIoTCommunication checkCom = this.InternalCommSlave.Communication.CreateInstance())
                        {
                            //  Check connection first
                            Int32 conRes = -1;
                            // Repeats until ConnectAsync returns 0 or cancellation is requested.
                            // If the token is already cancelled, no attempt is made,
                            // connSuccessful becomes false, and the method returns false.
                            while (!cancellationToken.IsCancellationRequested)
                            {
                                conRes = await checkCom.ConnectAsync();
                                if (conRes == 0)
                                    break;
                                ASP_Logging.LogServerDebug($"Connect Result:{conRes} - Try Reconnect...", "");
                                // Passing the token makes a cancellation during the pause throw.
                                // The catch block below then sees the token cancelled and falls
                                // through to break, returning false.
                                await Task.Delay(1000, cancellationToken);
                            }
                            connSuccessful = checkCom.Connected;
                        }
                        if (connSuccessful)
                        {
                            // Blocks on the reconnect result. The argument value true is passed
                            // unchanged to the library call.
                            Int32 reconRes = this.InternalCommSlave.Communication.ReConnectAsync(true).Result;
                            if (reconRes == 0)
                                return true;
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerDebug("Try Reconnect Exception: " + ex.Message, "");
                    // Any other exception is logged and the outer loop starts over, unless
                    // cancellation was requested.
                    if (!cancellationToken.IsCancellationRequested)
                        continue;
                }
                // Reached when the communication object is null, when the probe never connected
                // because of cancellation, or after a cancelled exception. All three end with
                // false.
                break;
            }
            return false;
        }
        /// <summary>
        /// Forwards to the base class so the owner of this slave learns about the lost internal
        /// link.
        /// </summary>
        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            OnCommClientConnectionClosed(sender, e);
        }
        private void CommClient_ConnectionEstablished(object sender, EventArgs e)
        {
            OnCommClientConnectionEstablished(sender, e);
        }
        /// <summary>
        /// Starts at most one background retry for the external command listener. A new task starts
        /// only when none exists or the previous one has completed. Up to 15 failed Reconnect calls
        /// are made with 2 seconds between them, so the retry gives up after about 30 seconds
        /// without raising anything further.
        /// </summary>
        private void CommClient_ConnectionClosed_ExternalCommand(object sender, EventArgs eventArgs)
        {
            ASP_Logging.LogStorageWarning((String) $"Communication to receive external Cmds closed.");

            if (this._reconnectTask == null || this._reconnectTask.IsCompleted)
            {
                this._reconnectTask = Task.Run(async () =>
                {
                    try
                    {
                        if (this.ExternalCmdsCommSlave != null)
                        {
                            ASP_Logging.LogStorageWarning((String) $"Trying to reconnect Client for external Commands.");

                            using (ITcIoTCommunication checkCom = this.InternalCommSlave.Communication.CreateInstance())
                            {
                                Int32 conRes = -1;

                                Int32 waitCounter = 0;
                                // The loop ends either on a result of 0 or after the counter
                                // reaches 15. For example, a success on the third try leaves
                                // waitCounter at 2.
                                while (conRes != 0 && waitCounter < 15)
                                {
                                    conRes = this.ExternalCmdsCommSlave.Reconnect();
                                    if (conRes != 0)
                                    {
                                        ASP_Logging.LogStorageDebug($"Reconnect Result:{conRes} - Try Reconnect {waitCounter}/15", "");
                                        await Task.Delay(2000);
                                        waitCounter++;
                                    }
                                }
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogStorageDebug("Try Reconnect Client for external Commands Exception: " + ex.Message, "");
                    }
                });
            }
        }

        /// <summary>
        /// Decodes each internal service payload into its command type and calls the matching base
        /// class handler with the decoded fields. Service types not listed are ignored. A payload
        /// that fails to parse throws inside the constructor and is logged as a warning, so a bad
        /// message never escapes this event handler.
        /// </summary>
        private void StorageSlaveClient_ServiceReceived(object sender, AlySPStorageSlaveServiceEventArgs e)
        {
            try
            {
                switch (e.Type)
                {
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.Info:
                        OnInfoReceived(sender, e.Data);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.Ping:
                        // The ping descriptor is parsed only to pass its Ping value on.
                        AlySPPing_InternalDesc pingDesc = new AlySPPing_InternalDesc(e.Data);
                        OnPingReceived(sender, pingDesc.Ping);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.RecordStream:
                        TcIoTAlySPInternal_RecordData_Cmd recordDataCmdCmdDesc = new TcIoTAlySPInternal_RecordData_Cmd(e.Data);
                        OnRecordStreamCmdReceived(
                            sender,
                            recordDataCmdCmdDesc.RecordDataCmd,
                            recordDataCmdCmdDesc.ConnSettings,
                            recordDataCmdCmdDesc.RecordDataGuid
                        );
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteRecords:
                        TcIoTAlySPInternal_DeleteRecords_Cmd deleteRecordDesc = new TcIoTAlySPInternal_DeleteRecords_Cmd(e.Data);
                        OnDeleteRecordsCmdReceived(sender, deleteRecordDesc.RecordIDs);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.GetHistStream:
                        TcIoTAlySPInternal_GetHistorical_Cmd getHistoricalCmdDesc = new TcIoTAlySPInternal_GetHistorical_Cmd(e.Data);
                        OnGetHistStreamCmdReceived(sender, getHistoricalCmdDesc.GetHistoricalInput, getHistoricalCmdDesc.GlobalActiveHistStreamGuid);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistoricalState:
                        TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd changeStateCmdDesc = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(e.Data);
                        OnChangeHistStreamStateCmdReceived(sender, changeStateCmdDesc.State, changeStateCmdDesc.ResultTopic);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.CancelHistoricalStream:
                        TcIoTAlySPInternal_CancelHistoricalStream_Cmd cancelHistoricalCmdDesc = new TcIoTAlySPInternal_CancelHistoricalStream_Cmd(e.Data);
                        OnCancelHistStreamCmdReceived(sender, cancelHistoricalCmdDesc.Type, cancelHistoricalCmdDesc.ResultTopic);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.RestartHistoricalStream:
                        TcIoTAlySPInternal_RestartHistoricalStream_Cmd restartHistoricalCmdDesc = new TcIoTAlySPInternal_RestartHistoricalStream_Cmd(e.Data);
                        OnRestartHistStreamCmdReceived(sender, restartHistoricalCmdDesc.ResultTopic, restartHistoricalCmdDesc.RestartTimeStamp, restartHistoricalCmdDesc.UserSampleTime);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistStream:
                        TcIoTAlySPInternal_ChangeHistorical_Cmd changeHistStreamCmdDesc = new TcIoTAlySPInternal_ChangeHistorical_Cmd(e.Data);
                        OnChangeHistStreamCmdReceived(sender, changeHistStreamCmdDesc.Topic, changeHistStreamCmdDesc.MaxSmplCnt, changeHistStreamCmdDesc.MaxPkgSize_kb, changeHistStreamCmdDesc.SendDur_ms);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteHistoricalRecording:
                        TcIoTAlySPInternal_DeleteHistRecording_Cmd deleteHistRecordCmdDesc = new TcIoTAlySPInternal_DeleteHistRecording_Cmd(e.Data);
                        OnDeleteHistoricalRecordingCmdReceived(sender, deleteHistRecordCmdDesc.HistoricalRecordingID);
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.Service_Msg:
                        // Messages are forwarded as the whole decoded command object rather than
                        // as separate fields.
                        OnMsgReceived(sender, new TwinCAT.Analytics.StorageProvider.Payload.Cmd.TcIoTAlySPMessages_Cmd(e.Data));
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ControlRecord:
                        TcIoTAlySPInternal_ControlRecordData_Cmd controlRecordDataCmdDesc = new TcIoTAlySPInternal_ControlRecordData_Cmd(e.Data);
                        OnRecordControlCmdReceived(
                            sender,
                            controlRecordDataCmdDesc.Type
                        );
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ReloadHistStreams:
                        TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd reloadHistStreamsDesc = new TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(e.Data);
                        OnReloadHistStreamsCmdReceived(
                            sender,
                            reloadHistStreamsDesc.All,
                            reloadHistStreamsDesc.HistoricalRecordingID
                        );
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.SetHistoricalProperties:
                        TcIoTInternalSetHistoricalProperties_Cmd tcIoTInternalSetHistoricalProperties_Cmd = new TcIoTInternalSetHistoricalProperties_Cmd(e.Data);
                        OnSetHistoricalPropertiesCmdReceived(sender, tcIoTInternalSetHistoricalProperties_Cmd.SetHistoricalPropertiesCmd);
                        break;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning("Exception while parsing internal Cmd at Slave: " + ex.Message);
            }
        }
        /// <summary>
        /// Translates commands from the external listener into the same base class handlers used by
        /// the internal path. Only Cancel and SetGetHistoricalState lead to any action. All other
        /// listed types are accepted and dropped, and parse errors are logged with their exception
        /// type.
        /// </summary>
        private void StorageProviderServerClient_ServiceReceived(object sender, TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs e)
        {
            try
            {
                switch (e.Type)
                {
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.Cancel:
                        TwinCAT.Analytics.StorageProvider.Payload.Cmd.TcIoTAlySPCancel_Cmd cancelCmdDesc = new TwinCAT.Analytics.StorageProvider.Payload.Cmd.TcIoTAlySPCancel_Cmd(e.Data);
                        // Forwards only a historical stream cancel that carries at least one
                        // parameter. The first parameter goes into the slot the internal cancel
                        // command fills with its result topic, and the cancel type is fixed to
                        // Normal.
                        if(cancelCmdDesc.Type == TwinCAT.Analytics.StorageProvider.ASP_Enum.CancelType.HistoricalStream && cancelCmdDesc.Parameter != null && cancelCmdDesc.Parameter.Count > 0)
                        {
                            OnCancelHistStreamCmdReceived(
                                sender,
                                TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums.CancelTypes.Normal,
                                cancelCmdDesc.Parameter[0]
                            );
                        }
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.SetGetHistoricalState:
                        TwinCAT.Analytics.StorageProvider.Payload.Cmd.TcIoTAlySPSetGetHistoricalState_Cmd setGetHistoricalState_Cmd =
                            new TwinCAT.Analytics.StorageProvider.Payload.Cmd.TcIoTAlySPSetGetHistoricalState_Cmd(e.Data);

                        // The states differ in order and in which handlers run. PauseNoProc
                        // changes the state and then the stream parameters. The on-data pause sets
                        // parameters first and then the state. Restart sets parameters and then
                        // restarts from the given timestamp. Stop only changes the state, and
                        // Continue only updates parameters. Any other state value does nothing.
                        switch (setGetHistoricalState_Cmd.State)
                        {
                            case ASP_Enum.TcIoTAlySPSetGetHistoricalState.PauseNoProc:
                                OnChangeHistStreamStateCmdReceived(
                                    sender,
                                    TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums.HistoricalStreamStates.PausedNoDataProc,
                                    setGetHistoricalState_Cmd.ResultTopic
                                );
                                OnChangeHistStreamCmdReceived(
                                    sender,
                                    setGetHistoricalState_Cmd.ResultTopic,
                                    (int)setGetHistoricalState_Cmd.MaxSampleCount,
                                    setGetHistoricalState_Cmd.MaxPackageSize_kb,
                                    setGetHistoricalState_Cmd.SendDuration_ms
                                );
                                break;
                            case ASP_Enum.TcIoTAlySPSetGetHistoricalState.PuaseOnData:
                                OnChangeHistStreamCmdReceived(
                                    sender,
                                    setGetHistoricalState_Cmd.ResultTopic,
                                    (int)setGetHistoricalState_Cmd.MaxSampleCount,
                                    setGetHistoricalState_Cmd.MaxPackageSize_kb,
                                    setGetHistoricalState_Cmd.SendDuration_ms
                                );
                                OnChangeHistStreamStateCmdReceived(
                                    sender,
                                    TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums.HistoricalStreamStates.PausedOnDataProc,
                                    setGetHistoricalState_Cmd.ResultTopic
                                );
                                break;
                            case ASP_Enum.TcIoTAlySPSetGetHistoricalState.Restart:
                                OnChangeHistStreamCmdReceived(
                                    sender,
                                    setGetHistoricalState_Cmd.ResultTopic,
                                    (int)setGetHistoricalState_Cmd.MaxSampleCount,
                                    setGetHistoricalState_Cmd.MaxPackageSize_kb,
                                    setGetHistoricalState_Cmd.SendDuration_ms
                                );
                                OnRestartHistStreamCmdReceived(
                                    sender,
                                    setGetHistoricalState_Cmd.ResultTopic,
                                    setGetHistoricalState_Cmd.RestartTimestamp,
                                    setGetHistoricalState_Cmd.UserSampleTime
                                );
                                break;
                            case ASP_Enum.TcIoTAlySPSetGetHistoricalState.Stop:
                                OnChangeHistStreamStateCmdReceived(
                                    sender,
                                    TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums.HistoricalStreamStates.Stopped,
                                    setGetHistoricalState_Cmd.ResultTopic
                                );
                                break;
                            case ASP_Enum.TcIoTAlySPSetGetHistoricalState.Continue:
                                OnChangeHistStreamCmdReceived(
                                    sender,
                                    setGetHistoricalState_Cmd.ResultTopic,
                                    (int)setGetHistoricalState_Cmd.MaxSampleCount,
                                    setGetHistoricalState_Cmd.MaxPackageSize_kb,
                                    setGetHistoricalState_Cmd.SendDuration_ms
                                );
                                break;
                        }
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.GetInfo:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.DeleteDeviceDescription:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.DeleteRecordDataDatabase:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.DeleteRecords:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.DeleteStreamDescription:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.GetHistoricalStream:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.DeleteHistoricalStreamHistoricalStream:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.Update:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.ReloadAllHistoricalStream:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.GetHistoricalExtendTypeStream:
                        break;
                    case TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType.GetHistoricalStreamList:
                        break;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning((String) $"Exception while parsing external Cmd at Slave: {ex.Message}, {ex.GetType()}");
            }
        }
        /// <summary>
        /// Delegates to the internal slave and returns its result unchanged.
        /// </summary>
        public override int ClearEventMessage(int maxMessageCount, uint messageID)
        {
            return this.InternalCommSlave.ClearEventMessage(maxMessageCount, messageID);
        }
        /// <summary>
        /// Wraps the record list and update type in the internal payload type before the internal
        /// slave publishes it.
        /// </summary>
        public override int SendRecordDataDescription(List<TcIoTAlySPRecordData_Desc.Record> recordList, TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.RecordDataUpdateType updateType)
        {
            AlySPRecordData_InternalDesc tcIoTAlySPRecordData_Desc = new AlySPRecordData_InternalDesc();
            tcIoTAlySPRecordData_Desc.Recordings = recordList;
            tcIoTAlySPRecordData_Desc.UpdateType = updateType;
            return this.InternalCommSlave.SendRecordDataDescription(tcIoTAlySPRecordData_Desc);
        }
        /// <summary>
        /// Wraps the list of active historical streams in the internal payload type and publishes
        /// it through the internal slave.
        /// </summary>
        public override int SendActiveHistoricalStreamDescription(List<HistoricalStream> histStreamList)
        {
            AlySPActiveHistoricalStream_InternalDesc tcIoTAlySPActiveHistoricalStream_Desc = new AlySPActiveHistoricalStream_InternalDesc();
            tcIoTAlySPActiveHistoricalStream_Desc.ActiveHistoricalStreams = histStreamList;
            return this.InternalCommSlave.SendActiveHistoricalStreamDescription(tcIoTAlySPActiveHistoricalStream_Desc);
        }
        /// <summary>
        /// Builds the per-stream topic from the storage GUID and the index. For index 3 the topic
        /// is the GUID text followed by /Historical/Stream_3. The client shares the internal
        /// slave's communication and main topic.
        /// </summary>
        private AlySPInternalHistoricalStreamClient CreateHistoricalStreamClient(long index)
        {
            String histStreamTopic = StorageGuid.ToString() + "/Historical/Stream_" + index.ToString();
            AlySPInternalHistoricalStreamClient histClient = new AlySPInternalHistoricalStreamClient(this.InternalCommSlave.Communication, this.InternalCommSlave.MainTopic, histStreamTopic, true);
            return histClient;
        }
        /// <summary>
        /// Creates the client for this index on first use. On a nonzero send result the client is
        /// disposed and removed, so the next call for the same index starts with a fresh client.
        /// The nonzero result is still returned to the caller.
        /// </summary>
        public override int SendDeviceDescription(long index, ITcIoTDevice_Desc devDesc)
        {
            if (!this.HistStreamClientList.ContainsKey(index))
            {
                this.HistStreamClientList.Add(index, CreateHistoricalStreamClient(index));
            }

            int conRes = this.HistStreamClientList[index].SendDeviceDescription(devDesc);

            if (conRes != 0)
            {
                DeleteHistStreamClientFromList(index);
                ASP_Logging.LogStorageWarning((String) $"Lost connection of client [index={index}] to internal broker while sending device desc");
            }

            return conRes;
        }
        /// <summary>
        /// Follows the same create-on-demand and drop-on-failure pattern as SendDeviceDescription.
        /// The public descriptor is wrapped in the internal descriptor type before sending.
        /// </summary>
        public override int SendStreamDescription(long index, TcIoTAlySPHistoricalStream_Desc desc)
        {
            if (!this.HistStreamClientList.ContainsKey(index))
            {
                this.HistStreamClientList.Add(index, CreateHistoricalStreamClient(index));
            }

            AlysSPHistoricalStream_InternalDesc interDesc = new AlysSPHistoricalStream_InternalDesc();
            interDesc.HistStreamDesc = desc;
            int conRes = this.HistStreamClientList[index].SendStreamDescription(interDesc);
            if (conRes != 0)
            {
                DeleteHistStreamClientFromList(index);
                ASP_Logging.LogStorageWarning((String) $"Lost connection of client to internal broker while sending streamDescription [{index}]");

            }
            return conRes;
        }
        /// <summary>
        /// Sends the raw symbol bytes with the same create-on-demand and drop-on-failure handling
        /// as the other stream sends.
        /// </summary>
        public override int SendStreamSymbolInfo(long index, Byte[] symbolInfo)
        {
            if (!this.HistStreamClientList.ContainsKey(index))
            {
                this.HistStreamClientList.Add(index, CreateHistoricalStreamClient(index));
            }

            int conRes = this.HistStreamClientList[index].SendStreamSymbolInfo(symbolInfo);
            if (conRes != 0)
            {
                DeleteHistStreamClientFromList(index);
                ASP_Logging.LogStorageWarning("Lost connection of client to internal broker while sending symbol info");
            }
            return conRes;
        }
        /// <summary>
        /// Clears a stream by sending empty payloads for stream description, symbol info and device
        /// description, in that order. It stops at the first nonzero result and leaves the client
        /// in the list. The client is removed only after all three succeed. The index must already
        /// have a client, or the indexer throws.
        /// </summary>
        public override int DeleteHistoricalStream(long index)
        {
            int conRes = this.HistStreamClientList[index].SendStreamDescription(new Byte[0]);
            if (conRes != 0)
                return conRes;
            conRes = this.HistStreamClientList[index].SendStreamSymbolInfo(new Byte[0]);
            if (conRes != 0)
                return conRes;
            conRes = this.HistStreamClientList[index].SendDeviceDescription(new Byte[0]);
            if (conRes != 0)
                return conRes;
            DeleteHistStreamClientFromList(index);
            return conRes;
        }
        /// <summary>
        /// Disposes the client before removing it, and does nothing for an unknown index. A
        /// repeated delete is therefore harmless.
        /// </summary>
        protected void DeleteHistStreamClientFromList(long index)
        {
            if (this.HistStreamClientList.ContainsKey(index))
            {
                HistStreamClientList[index].Dispose();
                this.HistStreamClientList.Remove(index);
            }
        }
        /// <summary>
        /// Returns 0 for an index without a client, treating it as already deleted. Unlike
        /// DeleteHistoricalStream, this sends a descriptor whose content is null rather than an
        /// empty byte array. It removes the client on success, so DeleteStreamSymbolInfo or
        /// DeleteDeviceDescription for the same index must run before this call, or their indexer
        /// throws.
        /// </summary>
        public override int DeleteStreamDescription(long index)
        {
            if (!this.HistStreamClientList.ContainsKey(index))
            {
                return 0;
            }

            AlysSPHistoricalStream_InternalDesc interDesc = new AlysSPHistoricalStream_InternalDesc();
            interDesc.HistStreamDesc = null;
            int conRes = this.HistStreamClientList[index].SendStreamDescription(interDesc);

            if (conRes != 0)
                return conRes;

            DeleteHistStreamClientFromList(index);
            return conRes;
        }
        /// <summary>
        /// Sends an empty symbol info payload but keeps the client in the list. It throws if no
        /// client exists for the index.
        /// </summary>
        public override int DeleteStreamSymbolInfo(long index)
        {
            return this.HistStreamClientList[index].SendStreamSymbolInfo(new Byte[0]);

        }
        /// <summary>
        /// Sends an empty device description payload and keeps the client. The index must be
        /// present.
        /// </summary>
        public override int DeleteDeviceDescription(long index)
        {
            return this.HistStreamClientList[index].SendDeviceDescription(new Byte[0]);
        }
        /// <summary>
        /// Passes the message straight to the internal slave.
        /// </summary>
        public override int sendMessage(uint idx, Logging.Severity severity, DateTime timestamp, string message)
        {
            return this.InternalCommSlave.sendMessage(idx, severity, timestamp, message);
        }
        /// <summary>
        /// The statistic must be stored on the client before SendStatistic, because that call sends
        /// whatever the property currently holds.
        /// </summary>
        public override int SendStatistic(SlaveStatisticInfo spTempStatistic)
        {
            this.StorageSlaveStatisticsClient.Statistic = spTempStatistic;
            return this.StorageSlaveStatisticsClient.SendStatistic();
        }
        /// <summary>
        /// Publishes the slave's status, status message and timestamp through the internal slave.
        /// </summary>
        public override int SendSlaveInstanceDescription(DateTime timestamp, ASP_Enum.SlaveStatus status, String statusMessage)
        {
            return this.InternalCommSlave.SendSlaveInstanceDescription(new AlysSPSlave_InternalDesc(timestamp, status, statusMessage));
        }
        /// <summary>
        /// Clears the slave description by publishing an empty payload through the same send method
        /// used to publish it.
        /// </summary>
        public override int DeleteSlaveInstanceDescription()
        {
            return this.InternalCommSlave.SendSlaveInstanceDescription(new Byte[0]);
        }
        #endregion
    }
}
