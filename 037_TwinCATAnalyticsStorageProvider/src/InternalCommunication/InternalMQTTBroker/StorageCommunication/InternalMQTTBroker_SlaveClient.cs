/*
 * Runs the storage slave's side of the link to an internal MQTT broker. It registers itself for
 * that communication type, builds the MQTT communication from a settings string, and on Connect
 * puts two endpoints on it. The internal storage slave carries master commands and outgoing
 * descriptions. The instance server listens for external historical-stream control. Incoming
 * service payloads are parsed into typed commands and passed to the base class's On... handlers.
 * Outgoing data goes through the internal slave, a lazily built statistics client, or one
 * historical stream client per stream index; all of these are discarded and rebuilt on demand
 * after each re-established connection. InitializeCommunication must run before Connect, and
 * Connect before any Send or Delete call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.Definition.Helper;
using TwinCAT.IoT.MQTT;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using System.Resources;
using System.Collections.Concurrent;
using TwinCAT.Analytics.StorageProvider.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.StorageCommunication
{
    /// <summary>
    /// Slave client for the internal MQTT broker. The public Send/Delete members return the integer
    /// result of the underlying call, where 0 means success, and Connect/Reconnect report readiness
    /// as a bool.
    /// </summary>
    public class InternalMQTTBroker_SlaveClient : SlaveComm_Client
    {
        /// <summary>
        /// Runs once, before the type is first used, so the registry can build this class for
        /// CommunicationType.InternalMQTTBroker. A failure is logged only at debug level and not
        /// rethrown, so the type then stays unregistered without any error reaching the caller.
        /// </summary>
        static InternalMQTTBroker_SlaveClient()
        {
            try
            {
                CommunicationRegistry.Register<SlaveComm_Client, InternalMQTTBroker_SlaveClient>(CommunicationType.InternalMQTTBroker);
                ASP_Logging.LogStorageDebug("InternalMQTTBroker_SlaveClient registered in CommunicationRegistry", "", "");
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug("Failed to register InternalMQTTBroker_SlaveClient: " + ex.Message, "", "");
            }
        }
        
        /// <summary>
        /// Parsed by InitializeCommunication. It is reused by CommunicationSettings and
        /// CreateCleanupCommunication, so both need that call first.
        /// </summary>
        private ASPMqttConnectionSettings _connectionSettings;
        /// <summary>
        /// The single MQTT communication that the internal slave, the external command server and
        /// the cleanup server settings all build on.
        /// </summary>
        private TcIoTCommunication_MQTT Communication;

        /// <summary>
        /// Created lazily in Connect and kept across Disconnect, so a later Connect reuses it
        /// rather than building a new one.
        /// </summary>
        private AlySPInternal_StorageSlave InternalCommSlave;
        private ITcAlyStorageProviderInstanceServer ExternalCmdsCommSlave;
        /// <summary>
        /// Stream index to historical stream client. It is created in InitializeCommunication and
        /// read or changed only under _histStreamClientLock.
        /// </summary>
        private Dictionary<long, AlySPInternalHistoricalStreamClient> HistStreamClientList;
        private TcIoTClientInstanceFactory ClientFactory = new TcIoTClientInstanceFactory();
        private readonly object _histStreamClientLock = new object();
        private readonly object _statisticsClientLock = new object();
        /// <summary>
        /// Built lazily by GetOrCreateStatisticsClient and set back to null by
        /// RebuildAdditionalClients. Both happen under _statisticsClientLock.
        /// </summary>
        private StorageSlaveStatisticsClient StorageSlaveStatisticsClient;
        /// <summary>
        /// Exists only when ShutdownMonitoringEnabled was true at Connect. It raises a shutdown
        /// when no ping resets it in time.
        /// </summary>
        private PingWatchdog _pingWatchdog;
        /// <summary>
        /// Lower bound for the watchdog timeout in milliseconds, 150 seconds.
        /// </summary>
        private const long MinShutdownTimeoutMs = 150000;


        public InternalMQTTBroker_SlaveClient() : base()
        {
        }



        public override CommunicationType communicationType => CommunicationType.InternalMQTTBroker;

        /// <summary>
        /// Serialises the settings passed to InitializeCommunication back to their string form
        /// through Write.
        /// </summary>
        public override string CommunicationSettings 
        { 
            get { string commSettings = string.Empty;
                _connectionSettings.Write(out commSettings);
                return commSettings; 
            } 
        }

        /// <summary>
        /// Reflects only the internal slave. The state of the external command channel does not
        /// affect this value.
        /// </summary>
        public override bool Connected 
        { 
            get { if (InternalCommSlave == null) return false;
                return InternalCommSlave.Connected;
            } 


        }

        /// <summary>
        /// Falls back to 60000 when there is no communication or no settings yet, for example
        /// before InitializeCommunication.
        /// </summary>
        public override long CommunicationTimeout 
        {
            get { return Communication?.Settings?.CommunicationTimeout ?? 60000; } 
        }

        /// <summary>
        /// Parses the settings and builds the communication, named after StorageGuid. It turns on
        /// RetainsLeaveBehind, hooks tracing and starts with an empty stream client list. It does
        /// not connect; Connect does that.
        /// </summary>
        public override void InitializeCommunication(string commSettings)
        {
            _connectionSettings = ASPMqttConnectionSettings.FromString(commSettings);
             Communication = new TcIoTCommunication_MQTT(_connectionSettings) { Identifier = $"InternalMQTTBroker_Slave_{StorageGuid}" };
            Communication.RetainsLeaveBehind = true;
            Communication.Trace += Communication_Traced;
            HistStreamClientList = new Dictionary<long, AlySPInternalHistoricalStreamClient>();

        }

        /// <summary>
        /// The cleanup server gets the same broker settings, so it reaches the same broker as this
        /// client.
        /// </summary>
        public override TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication.CleanupComm_Server CreateCleanupCommunication(Guid storageGuid)
        {
            return new InternalMQTTBroker_CleanupServer(_connectionSettings, storageGuid, Logmode);
        }

        /// <summary>
        /// Turns the IoT library's trace arguments into the internal trace type and hands them to
        /// the base class's trace handling.
        /// </summary>
        private void Communication_Traced(object sender, TcIoTTraceEventArgs e)
        {
            HandleCommunicationTrace(InternalCommunicationTraceMapper.ToInternalTraceEventArgs(e));
        }

        /// <summary>
        /// Builds the internal slave on first use and waits for its connection. It fails if that
        /// connection is missing, then wires events, starts the watchdog and creates the statistics
        /// client. Next it builds and wires the external command server. A missing external
        /// connection is only logged, so Connect still returns true. Any exception is logged and
        /// reported as false.
        /// </summary>
        public override async Task<bool> Connect(CancellationToken ct = default)
        {
            try
            {
                // Records whether a slave from an earlier Connect exists, because the handlers
                // that Disconnect detached must then be attached again further down.
                bool reusedSlave = InternalCommSlave != null;
                if (InternalCommSlave == null)
                {
                    InternalCommSlave = new AlySPInternal_StorageSlave(StorageGuid);
                    // Removing before adding keeps exactly one subscription even when the handler
                    // is already attached. The same pattern is used for every event in this
                    // method.
                    InternalCommSlave.ServiceReceived -= StorageSlaveClient_ServiceReceived;
                    InternalCommSlave.ServiceReceived += StorageSlaveClient_ServiceReceived;
                    InternalCommSlave.Init(Communication, $"InternalMQTTBroker_Slave_{StorageGuid}");

                }

                int waitCounter;

                // Polls every 100 ms for at most 30 rounds, so the wait lasts about 3 seconds
                // before giving up.
                if (!InternalCommSlave.Communication.Connected)
                {
                    waitCounter = 0;
                    while (!InternalCommSlave.Communication.Connected && waitCounter < 30)
                    {
                        await Task.Delay(100);
                        waitCounter++;
                    }
                }

                if (!InternalCommSlave.Communication.Connected)
                {

                    ASP_Logging.LogStorageError("Internal Client could not connect", "", "");
                    return false;
                }

                InternalCommSlave.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                InternalCommSlave.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                InternalCommSlave.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                InternalCommSlave.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;
                // Disconnect detached these, so a Connect that reuses the slave attaches them again.
                if (reusedSlave)
                {
                    Communication.Trace -= Communication_Traced;
                    Communication.Trace += Communication_Traced;
                    InternalCommSlave.ServiceReceived -= StorageSlaveClient_ServiceReceived;
                    InternalCommSlave.ServiceReceived += StorageSlaveClient_ServiceReceived;
                    InternalCommSlave.AddEndpointNotifications();
                }
                SetupPingWatchdog();
                // Built here during Connect, because it needs the internal slave's MainTopic and
                // second communication, which exist only from this point on.
                GetOrCreateStatisticsClient();

                //ExternalCmds MQTT Server

                if (ExternalCmdsCommSlave == null)
                {
                    ExternalCmdsCommSlave = new TcAlyStorageProviderInstanceServer(ClientFactory);
                    // The external command server shares the internal slave's main topic. It is
                    // flagged Single and runs on the same communication object.
                    ExternalCmdsCommSlave.MainTopic = InternalCommSlave.MainTopic;
                    ExternalCmdsCommSlave.Flags = TwinCAT.Analytics.StorageProvider.Communication.IotClientFlags.Single;
                    ExternalCmdsCommSlave.Init(Communication, $"InternalSlave_ExternalCmds_{StorageGuid}");

                }

                // Same wait as for the internal slave: up to 30 polls of 100 ms.
                if (!ExternalCmdsCommSlave.Communication.Connected)
                {
                    waitCounter = 0;
                    while (!ExternalCmdsCommSlave.Communication.Connected && waitCounter < 30)
                    {
                        await Task.Delay(100);
                        waitCounter++;
                    }
                }

                if (!ExternalCmdsCommSlave.Communication.Connected)
                {

                    ASP_Logging.LogStorageError("Storage could not be initialized to listen for external commands", "", "");
                }
                else
                {
                    ExternalCmdsCommSlave.Communication.ConnectionClosed -= CommClient_ConnectionClosed_ExternalCommand;
                    ExternalCmdsCommSlave.Communication.ConnectionClosed += CommClient_ConnectionClosed_ExternalCommand;
                    ExternalCmdsCommSlave.ServiceReceived -= StorageProviderServerClient_ServiceReceived;
                    ExternalCmdsCommSlave.ServiceReceived += StorageProviderServerClient_ServiceReceived;
                    // Subscribes to historical control services under this storage's GUID, so only
                    // commands aimed at this storage arrive.
                    ExternalCmdsCommSlave.AddHistoricalControlServiceNotifications(StorageGuid.ToString());
                }

                return true;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"Error Connecting internal MQTT Client: {ex.Message}", "", "");
                return false;
            }
        }

        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            OnCommClientConnectionClosed(sender, e);
        }

        /// <summary>
        /// The order matters. The watchdog restarts first. The statistics and stream clients are
        /// discarded before the base handler runs, so any send it triggers builds fresh clients on
        /// the new connection.
        /// </summary>
        private void CommClient_ConnectionEstablished(object sender, EventArgs e)
        {
            _pingWatchdog?.Start();
            RebuildAdditionalClients();
            OnCommClientConnectionEstablished(sender, e);
        }

        /// <summary>
        /// Does nothing while shutdown monitoring is off. The watchdog is created and subscribed
        /// only once, and later calls just start it again.
        /// </summary>
        private void SetupPingWatchdog()
        {
            if (!ShutdownMonitoringEnabled)
                return;

            if (_pingWatchdog == null)
            {
                // The timeout is passed as a delegate, not a value. CommunicationTimeout is read
                // as ticks of 100 ns. With the 60000 fallback that is 6 ms; adding 5000 gives 5006
                // ms, so the 150000 ms floor wins.
                _pingWatchdog = new PingWatchdog(() =>
                {
                    return Math.Max(MinShutdownTimeoutMs, (long)TimeSpan.FromTicks(CommunicationTimeout).TotalMilliseconds + 5000);
                });
                _pingWatchdog.TimedOut += PingWatchdog_TimedOut;
            }
            _pingWatchdog.Start();
        }

        /// <summary>
        /// Reports a watchdog expiry to the base class as a shutdown with the reason "Ping
        /// timeout".
        /// </summary>
        private void PingWatchdog_TimedOut(object sender, EventArgs e)
        {
            OnShutdownReceived(this, new ShutdownEventArgs("Ping timeout"));
        }

        /// <summary>
        /// With monitoring off every ping is ignored, including ping=0. A true ping pushes the
        /// watchdog deadline back.
        /// </summary>
        private void HandlePingReceived(bool ping)
        {
            if (!ShutdownMonitoringEnabled)
                return;
            if (ping)
            {
                _pingWatchdog?.Reset();
                return;
            }
            //Immediate shutdown on ping=0
            OnShutdownReceived(this, new ShutdownEventArgs("Ping=0 received"));
        }

        /// <summary>
        /// Logs a warning first, then raises the same base notification as a closed internal
        /// connection, so callers cannot tell the two apart from that event.
        /// </summary>
        private void CommClient_ConnectionClosed_ExternalCommand(object sender, EventArgs eventArgs)
        {
            ASP_Logging.LogStorageWarning("Communication to receive external Cmds closed.", "");
            OnCommClientConnectionClosed(sender, eventArgs);
        }

        /// <summary>
        /// Retries once a second until both endpoints are connected or cancellation is requested.
        /// It returns false straight away if Connect never built the internal slave. A
        /// ReconnectAsync result of 0 counts as success and is followed by subscribing the
        /// endpoint's notifications again. Other exceptions are logged and retried. A cancelled
        /// delay or reconnect leaves the loop through the outer catch and ends in false.
        /// </summary>
        public override async Task<bool> Reconnect(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (InternalCommSlave?.Communication == null)
                        return false;

                    try
                    {
                        bool allConnected = true;

                        if (!InternalCommSlave.Connected)
                        {
                            // Notifications are added again only after a successful reconnect; a
                            // failed one just marks the round as incomplete.
                            if (await InternalCommSlave.ReconnectAsync(cancellationToken) == 0)
                            {
                                InternalCommSlave.AddEndpointNotifications();
                            }
                            else
                            {
                                allConnected = false;
                            }
                        }

                        // The external endpoint is optional here. If it was never built, it does
                        // not block success.
                        if (ExternalCmdsCommSlave?.Communication != null && !ExternalCmdsCommSlave.Communication.Connected)
                        {
                            if (await ExternalCmdsCommSlave.ReconnectAsync(cancellationToken) == 0)
                            {
                                ExternalCmdsCommSlave.AddHistoricalControlServiceNotifications(StorageGuid.ToString());
                            }
                            else
                            {
                                allConnected = false;
                            }
                        }

                        if (allConnected)
                            return true;

                        ASP_Logging.LogServerDebug("Reconnect - not all clients connected. Retrying...", "");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        ASP_Logging.LogServerDebug($"Reconnect exception: {ex.Message}. Retrying...", "");
                    }

                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // expected during shutdown
            }

            return false;
        }

        /// <summary>
        /// Stops the watchdog, detaches every handler and removes the internal slave's
        /// notifications. The communication objects and endpoints stay alive, so Connect can reuse
        /// them; Dispose releases them.
        /// </summary>
        public override Task Disconnect()
        {
            _pingWatchdog?.Stop();

            if (Communication != null)
            {
                Communication.Trace -= Communication_Traced;
            }

            if (InternalCommSlave != null)
            {
                InternalCommSlave.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                InternalCommSlave.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                InternalCommSlave.ServiceReceived -= StorageSlaveClient_ServiceReceived;
                InternalCommSlave.DeleteNotification();
            }

            if (ExternalCmdsCommSlave != null)
            {
                ExternalCmdsCommSlave.Communication.ConnectionClosed -= CommClient_ConnectionClosed_ExternalCommand;
                ExternalCmdsCommSlave.ServiceReceived -= StorageProviderServerClient_ServiceReceived;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps each internal service type to a parsed command and the matching base-class On...
        /// handler, except Ping, which goes to the local watchdog logic. Types not listed are
        /// ignored. A payload that fails to parse is logged as a warning and dropped, so no
        /// exception reaches the slave's event source.
        /// </summary>
        private void StorageSlaveClient_ServiceReceived(object sender, AlySPStorageSlaveServiceEventArgs e)
        {
            try
            {
                switch (e.Type)
                {
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.Info:
                        {
                            OnInfoReceived(sender, e.Data);
                        }
                        break;
                    case AlySPStorageSlaveServiceEventArgs.ServiceType.Ping:
                        {
                            var cmd = new AlySPPing_InternalDesc(e.Data, false);
                            HandlePingReceived(cmd.Ping);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.RecordStream:
                        {
                            var cmd = new TcIoTAlySPInternal_RecordData_Cmd(e.Data, false);
                            OnRecordStreamCmdReceived(sender, cmd.RecordDataCmd, cmd.CommSettings, cmd.RecordDataGuid, cmd.SourceMetadata);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteRecords:
                        {
                            TcIoTAlySPInternal_DeleteRecords_Cmd cmd = new TcIoTAlySPInternal_DeleteRecords_Cmd(e.Data);
                            OnDeleteRecordsCmdReceived(sender, cmd.RecordIDs);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.GetHistStream:
                        {
                            TcIoTAlySPInternal_GetHistorical_Cmd cmd = new TcIoTAlySPInternal_GetHistorical_Cmd(e.Data);
                            OnGetHistStreamCmdReceived(sender, cmd.GetHistoricalInput, cmd.GlobalActiveHistStreamGuid);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistoricalState:
                        {
                            TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(e.Data);
                            OnChangeHistStreamStateCmdReceived(sender, cmd.State, cmd.ResultTopic);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.CancelHistoricalStream:
                        {
                            TcIoTAlySPInternal_CancelHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_CancelHistoricalStream_Cmd(e.Data);
                            OnCancelHistStreamCmdReceived(sender, cmd.Type, cmd.ResultTopic);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.RestartHistoricalStream:
                        {
                            TcIoTAlySPInternal_RestartHistoricalStream_Cmd cmd = new TcIoTAlySPInternal_RestartHistoricalStream_Cmd(e.Data);
                            OnRestartHistStreamCmdReceived(sender, cmd.ResultTopic, cmd.RestartTimeStamp, cmd.UserSampleTime);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistStream:
                        {
                            TcIoTAlySPInternal_ChangeHistorical_Cmd cmd = new TcIoTAlySPInternal_ChangeHistorical_Cmd(e.Data);
                            OnChangeHistStreamCmdReceived(sender, cmd.Topic, cmd.MaxSmplCnt, cmd.MaxPkgSize_kb, cmd.SendDur_ms);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteHistoricalRecording:
                        {
                            TcIoTAlySPInternal_DeleteHistRecording_Cmd cmd = new TcIoTAlySPInternal_DeleteHistRecording_Cmd(e.Data);
                            OnDeleteHistoricalRecordingCmdReceived(sender, cmd.HistoricalRecordingID);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.Service_Msg:
                        {
                            OnMsgReceived(sender, new TcIoTAlySPMessages_Cmd(e.Data, false));
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ControlRecord:
                        {
                            TcIoTAlySPInternal_ControlRecordData_Cmd result = new TcIoTAlySPInternal_ControlRecordData_Cmd(e.Data);
                            OnRecordControlCmdReceived(sender, result.Type);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.ReloadHistStreams:
                        {
                            TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd cmd = new TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(e.Data);
                            OnReloadHistStreamsCmdReceived(sender, cmd.All, cmd.HistoricalRecordingID);
                        }
                        break;

                    case AlySPStorageSlaveServiceEventArgs.ServiceType.SetHistoricalProperties:
                        {
                            TcIoTInternalSetHistoricalProperties_Cmd cmd = new TcIoTInternalSetHistoricalProperties_Cmd(e.Data);
                            OnSetHistoricalPropertiesCmdReceived(sender, cmd.SetHistoricalPropertiesCmd);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning($"Exception while parsing internal Cmd at Slave: {ex.Message}", "");
                return;
            }
        }

        /// <summary>
        /// Handles only two external service types; all others are ignored. Parse failures are
        /// logged with the exception type and dropped.
        /// </summary>
        private void StorageProviderServerClient_ServiceReceived(object sender, StorageProviderInstanceServiceEventArgs e)
        {
            try
            {
                switch (e.Type)
                {
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Cancel:
                        {
                           var cmd = new TcIoTAlySPCancel_Cmd(e.Data, false);

                            // Only a historical-data cancel with at least one parameter is
                            // forwarded. Its first parameter is used as the result topic, and the
                            // cancel is always sent as CancelTypes.Single.
                            if (cmd.Type == CancelType.HistoricalData && cmd.Parameter != null && cmd.Parameter.Count > 0)
                            {
                                OnCancelHistStreamCmdReceived(sender, InternalComm_Enums.CancelTypes.Single, cmd.Parameter[0]);
                            }
                        }
                        break;

                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_SetGetHistoricalDataState:
                        {
                            var cmd = new TcIoTAlySPSetGetHistoricalState_Cmd(e.Data, false);
                            switch (cmd.State)
                            {
                                // Each requested state becomes a fixed sequence of base calls.
                                // Continue sets the state and then the new limits. Pause applies
                                // the limits before pausing. Restart applies the limits and then
                                // restarts. Skip only changes state, and Update only changes
                                // limits. MaxSampleCount is cast to int on every path.
                                case TcIoTAlySPSetGetHistoricalState.Continue:
                                    {
                                        OnChangeHistStreamStateCmdReceived(sender, InternalComm_Enums.HistoricalStreamStates.Continue, cmd.ResultTopic);
                                        OnChangeHistStreamCmdReceived(sender, cmd.ResultTopic, (int)cmd.MaxSampleCount, cmd.MaxPackageSize_kb, cmd.SendDuration_ms);
                                    }
                                    break;
                                case TcIoTAlySPSetGetHistoricalState.Pause:
                                    {
                                        OnChangeHistStreamCmdReceived(sender, cmd.ResultTopic, (int)cmd.MaxSampleCount, cmd.MaxPackageSize_kb, cmd.SendDuration_ms);
                                        OnChangeHistStreamStateCmdReceived(sender, InternalComm_Enums.HistoricalStreamStates.Pause, cmd.ResultTopic);
                                    }
                                    break;
                                case TcIoTAlySPSetGetHistoricalState.Restart:
                                    {
                                        OnChangeHistStreamCmdReceived(sender, cmd.ResultTopic, (int)cmd.MaxSampleCount, cmd.MaxPackageSize_kb, cmd.SendDuration_ms);

                                        OnRestartHistStreamCmdReceived(sender, cmd.ResultTopic, cmd.RestartTimestamp, cmd.UserSampleTime);
                                    }
                                    break;
                                case TcIoTAlySPSetGetHistoricalState.Skip:
                                    {
                                        OnChangeHistStreamStateCmdReceived(sender, InternalComm_Enums.HistoricalStreamStates.Skip, cmd.ResultTopic);
                                    }
                                    break;
                                case TcIoTAlySPSetGetHistoricalState.Update:
                                    {
                                        OnChangeHistStreamCmdReceived(sender, cmd.ResultTopic, (int)cmd.MaxSampleCount, cmd.MaxPackageSize_kb, cmd.SendDuration_ms);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning($"Exception while parsing external Cmd at Slave: {ex.Message}, {ex.GetType()}", "");
                return;
            }
        }

        /// <summary>
        /// This and the next three methods pass straight through to the internal slave, which
        /// exists only after Connect.
        /// </summary>
        public override int ClearEventMessage(int maxMessageCount, uint messageID)
        {
            return InternalCommSlave.ClearEventMessage(maxMessageCount, messageID);
        }

        public override int SendSlaveInstanceDescription(DateTime timestamp, SlaveStatus status, string statusMessage)
        {
            return InternalCommSlave.SendSlaveInstanceDescription(new AlysSPSlave_InternalDesc(timestamp, status, statusMessage, false));
        }

        /// <summary>
        /// Sends an empty payload in place of a description. The Delete methods in this class use
        /// the same empty-payload send to clear data.
        /// </summary>
        public override int DeleteSlaveInstanceDescription()
        {
            return InternalCommSlave.SendSlaveInstanceDescription(new byte[0]);
        }

        public override int sendMessage(uint idx, InternalCommunicationTraceSeverity severity, DateTime timestamp, string message)
        {
            return InternalCommSlave.sendMessage(idx, severity, timestamp, message);
        }

        /// <summary>
        /// Puts the statistic on the shared client and sends it. The client may be newly built here
        /// when a reconnect discarded the old one.
        /// </summary>
        public override int SendStatistic(SlaveStatisticInfo spTempStatistic)
        {
            var statisticsClient = GetOrCreateStatisticsClient();
            statisticsClient.Statistic = spTempStatistic;
            return statisticsClient.SendStatistic();
        }

        /// <summary>
        /// Lazy creation under the lock, so concurrent callers share one client. It reads the
        /// internal slave's main topic and second communication, so it needs a connected slave.
        /// </summary>
        private StorageSlaveStatisticsClient GetOrCreateStatisticsClient()
        {
            lock (_statisticsClientLock)
            {
                if (StorageSlaveStatisticsClient == null)
                {
                    StorageSlaveStatisticsClient = new StorageSlaveStatisticsClient(InternalCommSlave.MainTopic, StorageGuid, InternalCommSlave.Communication2);
                }

                return StorageSlaveStatisticsClient;
            }
        }

        public override int SendRecordDataDescription(List<TcIoTAlySPRecordData_Desc.Record> recordList, RecordDataUpdateType updateType)
        {
            var recordDataInternalDesc = new AlySPRecordData_InternalDesc(false);
            recordDataInternalDesc.Recordings = recordList;
            recordDataInternalDesc.UpdateType = updateType;
            return InternalCommSlave.SendRecordDataDescription(recordDataInternalDesc);
        }

        public override int SendActiveHistoricalStreamDescription(List<HistoricalStream> histStreamList)
        {
            AlySPActiveHistoricalStream_InternalDesc actHistStrDesc = new AlySPActiveHistoricalStream_InternalDesc(false);
            actHistStrDesc.ActiveHistoricalStreams = histStreamList;
            return InternalCommSlave.SendActiveHistoricalStreamDescription(actHistStrDesc);
        }

        /// <summary>
        /// Any non-zero result removes and disposes this index's client. The next send for the same
        /// index then builds a new one.
        /// </summary>
        public override int SendDeviceDescription(long index, ITcIoTDevice_Desc devDesc)
        {
            int result = GetOrCreateHistStreamClient(index).SendDeviceDescription(devDesc);
            if (result != 0)
            {
                DeleteHistStreamClientFromList(index);
                ASP_Logging.LogStorageWarning($"Lost connection of client [index={index}] to internal broker while sending device desc");
            }
               
            return result;
        }

        /// <summary>
        /// Copies the external description into the internal format and sends it through the
        /// index's client. A failure drops that client, as in SendDeviceDescription.
        /// </summary>
        public override int SendStreamDescription(long index, TcIoTAlySPHistoricalStream_Desc desc)
        {
            var historicalStreamClient = GetOrCreateHistStreamClient(index);

            // Without metadata a default info object is used, so the SystemSource and position
            // fields below still get values.
            var hstreamInfo = desc.Metadata?.GetHistStreamInfo() ?? new TcIoTAlySP_HistStreamInfo();

            // The storage-side ID wins when positive. For example, Storage_HistStreamID 12 gives
            // 12, while Storage_HistStreamID 0 with HistStreamID 7 gives 7.
            var internalHistStreamDesc = new AlySPHistoricalStream_InternalDesc(false)
            {
                HistStreamID = desc.Storage_HistStreamID > 0 ? desc.Storage_HistStreamID : desc.HistStreamID,
                SystemSource = hstreamInfo?.SystemSource ?? string.Empty,
                StreamTopic = desc.StreamTopic,
                StreamAlias = desc.StreamAlias,
                StreamSystemID = desc.StreamSystemID,
                SystemAlias = desc.SystemAlias,
                Layout = desc.Layout,
                CycleTime = desc.CycleTime,
                DataSize = desc.DataSize,
                IsEvtBsdStream = desc.IsEvtBsdStream,
                StreamType = desc.StreamType,
                Records = desc.Records,
                Storage = desc.Storage,
                RecordName = desc.RecordName,
                Address = desc.Address,
                Latitude = hstreamInfo?.Latitude ?? 0,
                Longitude = hstreamInfo?.Longitude ?? 0,
                SymbolMode = desc.SymbolMode,
                Symbols = desc.Symbols,
                Metadata = desc.Metadata
            };

            int result = historicalStreamClient.SendStreamDescription(internalHistStreamDesc);
            if (result != 0)
            {
                DeleteHistStreamClientFromList(index);
                ASP_Logging.LogStorageWarning($"Lost connection of client to internal broker while sending streamDescription [{index}]");
            }

            return result;
        }

        /// <summary>
        /// Same failure handling as the other sends: a non-zero result drops the client for this
        /// index.
        /// </summary>
        public override int SendStreamSymbolInfo(long index, byte[] symbolInfo)
        {
            int result = GetOrCreateHistStreamClient(index).SendStreamSymbolInfo(symbolInfo);
            if (result != 0)
            {
                DeleteHistStreamClientFromList(index);
                ASP_Logging.LogStorageWarning($"Lost connection of client to internal broker while sending symbol info");
            }
            return result;
        }

        /// <summary>
        /// An unknown index means nothing was ever sent for it, so it returns 0 without creating a
        /// client. It clears the stream description, symbol info and device description in that
        /// order. It stops at the first failure and returns that code with the client still listed,
        /// and removes the client only when all three succeeded.
        /// </summary>
        public override int DeleteHistoricalStream(long index)
        {
            var client = TryGetHistStreamClient(index);
            if (client == null)
                return 0;

            int result = client.SendStreamDescription(new byte[0]);
            if (result != 0)
                return result;

            result = client.SendStreamSymbolInfo(new byte[0]);
            if (result != 0)
                return result;

            result = client.SendDeviceDescription(new byte[0]);
            if (result != 0)
                return result;

            DeleteHistStreamClientFromList(index);
            return result;
        }

        /// <summary>
        /// Clears only the description but still removes the client. Later symbol or device deletes
        /// for this index then find no client and return 0.
        /// </summary>
        public override int DeleteStreamDescription(long index)
        {
            var client = TryGetHistStreamClient(index);
            if (client == null)
                return 0;

            int result = client.SendStreamDescription(new byte[0]);
            if (result != 0)
                return result;

            DeleteHistStreamClientFromList(index);
            return result;
        }

        /// <summary>
        /// Returns 0 when no client exists for the index. On success the client stays in the list.
        /// </summary>
        public override int DeleteStreamSymbolInfo(long index)
        {
            return ((TcIoTStreamThinClient)TryGetHistStreamClient(index))?.SendStreamSymbolInfo(new byte[0]) ?? 0;
        }

        /// <summary>
        /// Same as DeleteStreamSymbolInfo, but clears the device description through the stream
        /// client base type.
        /// </summary>
        public override int DeleteDeviceDescription(long index)
        {
            return ((TcIoTStreamClient)TryGetHistStreamClient(index))?.SendDeviceDescription(new byte[0]) ?? 0;
        }

        /// <summary>
        /// Builds the per-stream topic under this storage. For example, index 3 gives
        /// "&lt;StorageGuid&gt;/Historical/Stream_3". It uses the internal slave's second
        /// communication and main topic.
        /// </summary>
        private AlySPInternalHistoricalStreamClient CreateHistoricalStreamClient(long index)
        {
            string clientTopic = StorageGuid.ToString() + "/Historical/Stream_" + index.ToString();

            return new AlySPInternalHistoricalStreamClient(InternalCommSlave.Communication2, InternalCommSlave.MainTopic, clientTopic);
        }

        /// <summary>
        /// Lookup and insert happen under one lock, so two callers for the same index get the same
        /// client, never two. The list must exist, which requires InitializeCommunication.
        /// </summary>
        private AlySPInternalHistoricalStreamClient GetOrCreateHistStreamClient(long index)
        {
            lock (_histStreamClientLock)
            {
                if (!HistStreamClientList.TryGetValue(index, out var existing))
                {
                    existing = CreateHistoricalStreamClient(index);
                    HistStreamClientList.Add(index, existing);
                }

                return existing;
            }
        }

        /// <summary>
        /// Looks up without creating, so delete paths do not build clients just to clear data.
        /// </summary>
        private AlySPInternalHistoricalStreamClient TryGetHistStreamClient(long index)
        {
            lock (_histStreamClientLock)
            {
                return HistStreamClientList.TryGetValue(index, out var existing) ? existing : null;
            }
        }

        /// <summary>
        /// Removes under the lock but disposes outside it, so a slow Dispose does not block other
        /// stream calls. A missing index is a no-op.
        /// </summary>
        protected void DeleteHistStreamClientFromList(long index)
        {
            AlySPInternalHistoricalStreamClient client;
            lock (_histStreamClientLock)
            {
                if (!HistStreamClientList.TryGetValue(index, out client))
                    return;

                HistStreamClientList.Remove(index);
            }

            client.Dispose();
        }

        /// <summary>
        /// Takes the statistics client and every stream client out of their fields under their
        /// locks. It then disposes them outside the locks and logs each failure at debug level, so
        /// one bad client does not stop the rest. Getters called later rebuild them on the current
        /// connection.
        /// </summary>
        private void RebuildAdditionalClients()
        {
            StorageSlaveStatisticsClient? statisticsClient;

            lock (_statisticsClientLock)
            {
                statisticsClient = StorageSlaveStatisticsClient;
                StorageSlaveStatisticsClient = null;
            }

            if (statisticsClient != null)
            {
                try
                {
                    statisticsClient.Dispose();
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageDebug($"Error disposing statistics client after reconnect: {ex.Message}", "", "");
                }
            }

            // The list is null if InitializeCommunication never ran.
            if (HistStreamClientList != null)
            {
                List<AlySPInternalHistoricalStreamClient> clients;
                lock (_histStreamClientLock)
                {
                    clients = new List<AlySPInternalHistoricalStreamClient>(HistStreamClientList.Values);
                    HistStreamClientList.Clear();
                }

                foreach (var client in clients)
                {
                    try
                    {
                        client?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogStorageDebug($"Error disposing historical stream client after reconnect: {ex.Message}", "", "");
                    }
                }
            }

            ASP_Logging.LogStorageDebug("Additional internal clients discarded after reconnect. They will be re-created on next use.", "", "");
        }

        /// <summary>
        /// Stops and unhooks the watchdog first, so no timeout shutdown fires during teardown. Each
        /// remaining part is released in its own try block, so one failure does not skip the rest.
        /// The shared communication is disposed last, after the endpoints and clients built on it,
        /// and the base class is disposed at the very end.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_pingWatchdog != null)
            {
                _pingWatchdog.TimedOut -= PingWatchdog_TimedOut;
                _pingWatchdog.Dispose();
                _pingWatchdog = null;
            }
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
                ASP_Logging.LogStorageDebug($"Storage \"InternalCommSlave\" could not be disposed. - {ex.Message}", "", "");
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
                ASP_Logging.LogStorageDebug($"Storage \"ExternalCmdsCommSlave\" could not be disposed. - {ex.Message}", "", "");
            }

            try
            {
                if (HistStreamClientList != null)
                {
                    List<AlySPInternalHistoricalStreamClient> clients;
                    // Same take-then-dispose pattern as in RebuildAdditionalClients: the list is
                    // copied and cleared under the lock, and clients are disposed outside it.
                    lock (_histStreamClientLock)
                    {
                        clients = new List<AlySPInternalHistoricalStreamClient>(HistStreamClientList.Values);
                        HistStreamClientList.Clear();
                    }

                    foreach (var client in clients)
                    {
                        client?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug($"Storage \"HistStreamClientList\" could not be disposed. - {ex.Message}", "", "");
            }
            try
            {
                if (Communication != null)
                {
                    Communication.Trace -= Communication_Traced;
                    Communication.Dispose();
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug($"Storage \"Communication\" could not be disposed. - {ex.Message}", "", "");
            }

            base.Dispose(disposing);
        }
    }
}
