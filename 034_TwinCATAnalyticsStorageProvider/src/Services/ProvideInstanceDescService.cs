/*
 * Announces this storage provider as online by publishing its instance description (name, version,
 * settings, storage list, rule engine info, license) through the instance server, and keeps that
 * announcement current while the service runs. StartAsync subscribes to connection and description
 * events and sends a first description; only then does it launch the Run loop, which resends
 * whenever _SendDescriptionRequired is set and watches connection health. Event handlers, the
 * reconnect task and the public update methods only raise that shared flag, and Run clears it
 * after a successful send. Reconnects run as a separate task, and at most one of them exists at a
 * time. Stop cancels the shared token source and waits for Run, and Dispose additionally waits for
 * the reconnect task before disposing the source.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Services {
    class ProvideInstanceDescService : IProviderService, IDisposable {
        /// <summary>
        /// Only stores the references; nothing is subscribed or sent until Start or StartAsync is
        /// called.
        /// </summary>
        internal ProvideInstanceDescService(ITcAlyStorageProviderInstanceServer instanceServer, AnalyticsStorageProviderSettings settings, IStorageHandle storageHandle, IRuleEngineInstance ruleEngineInstance, TcIoTAlySPLicense licenseState) {
            _InstanceSrv = instanceServer;
            _Settings = settings;
            _StorageHandle = storageHandle;
            _RuleEngineInstance = ruleEngineInstance;
            LicenseState = licenseState;
        }

        /// <summary>
        /// Read each time a description is built, so a new value goes out with the next send;
        /// setting it does not request a send by itself.
        /// </summary>
        public TcIoTAlySPLicense LicenseState { get; set; }

        #region Source
        private ITcAlyStorageProviderInstanceServer _InstanceSrv {
            get;
        }

        public Version _ServerVersion {
            get {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        private AnalyticsStorageProviderSettings _Settings {
            get;
        }

        private IStorageHandle _StorageHandle;
        private IRuleEngineInstance _RuleEngineInstance;
        #endregion

        #region service specific
        private CancellationTokenSource _CancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Copy of the token taken in StartAsync and used by Run and SendServerDescription, whereas
        /// TryReconnect reads _CancelTokenSource directly.
        /// </summary>
        private CancellationToken _CancelToken;
        private Task _RunTask;
        private Task _ReconnectTask;
        /// <summary>
        /// Raised from event handlers, the reconnect task and public methods, and cleared only by
        /// Run after a successful send.
        /// </summary>
        private bool _SendDescriptionRequired = false;
        /// <summary>
        /// The check is "&gt;", so a reconnect starts on the fourth consecutive poll with a
        /// connection down, roughly 8 s at the 2 s poll.
        /// </summary>
        private int _MaxConnectionFailuresBeforeReconnect = 3;
        /// <summary>
        /// Makes Stop take effect once per start; StartAsync clears it again.
        /// </summary>
        private bool _stopped = false;
        private bool _disposed = false;
        #endregion

        #region IProviderService Implementation
        public void Start() {
            // Blocks for up to 15 s and drops the bool result; if the wait times out, the start
            // carries on in the background.
            StartAsync().Wait(15000);
        }
        public async Task<bool> StartAsync() {
            // Cleared first, so a Stop after this restart is not skipped.
            _stopped = false;
            if (_InstanceSrv.Communication != null) {
                _InstanceSrv.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
                _InstanceSrv.Communication.ConnectionClosed += Communication_ConnectionClosed;
            }

            _InstanceSrv.InstanceDesc_Receive += InstanceServer_InstanceDescReceived;

            // A source already cancelled by an earlier Stop is replaced, so the service can be
            // started again.
            if (_CancelTokenSource.IsCancellationRequested) {
                _CancelTokenSource = new CancellationTokenSource();
            }
            _CancelToken = _CancelTokenSource.Token;
            ASP_Logging.LogServerDebug("Provide InstanceDesc: Start sending initial instance description...");
            // SendServerDescription makes up to 10 attempts with 100 ms pauses, so a disconnected
            // server fails after about 1 s; Stop then removes the subscriptions made above and
            // cancels the token.
            if (!await SendServerDescription()) {
                ASP_Logging.LogServerError("Provide InstanceDesc: Failed to send initial instance description!");
                Stop();
                return false;
            }

            // Run starts only after the first send succeeded; if the token is already cancelled,
            // the task never runs.
            _RunTask = Task.Run(Run, _CancelToken);
            ASP_Logging.LogServerDebug("Provide InstanceDesc started.");
            return true;
        }

        public void Stop() {
            // A second call does nothing, e.g. Dispose after a failed StartAsync already called
            // Stop.
            if (_stopped) return;
            _stopped = true;
            if (_InstanceSrv.Communication != null) {
                _InstanceSrv.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
                _InstanceSrv.Communication.ConnectionClosed -= Communication_ConnectionClosed;
            }

            _InstanceSrv.InstanceDesc_Receive -= InstanceServer_InstanceDescReceived;

            // Cancelling ends Run's delays and TryReconnect's loop, so the wait below normally
            // returns quickly.
            _CancelTokenSource?.Cancel();

            try {
                // Waits up to 12 s for Run; an exception surfacing from the task comes wrapped in
                // AggregateException and is ignored.
                _RunTask?.Wait(12000);
            } catch(AggregateException) { }
            ASP_Logging.LogServerInfo("Provide InstanceDesc stopped.");
        }

        public void Reload() {
            // Only sets a flag; the Run loop sends within about 0.2 s.
            _SendDescriptionRequired = true;
        }

        /// <summary>
        /// Triggers re-sending the instance description.
        /// </summary>
        public void RequestDescriptionUpdate() {
            _SendDescriptionRequired = true;
        }

        /// <summary>
        /// Polls every 2 s, or sooner when a description is requested. With refreshDescCycles = 30
        /// the refresh notification fires on the first cycle, then roughly every 60 s (30 × 2 s).
        /// </summary>
        private async Task Run() {
            ASP_Logging.LogServerInfo("Provide InstanceDesc: Start Providing Descriptions");
            int checkInterval = 2000;
            int refreshDescCycles = 30;
            // The first cycle subscribes the service's own description, so reading it below does
            // not wait for it.
            int refreshDescCounter = refreshDescCycles;
            // Counts consecutive polls in which not all connections were up; a single connected
            // poll resets it.
            int notAllConnectionConnectedCounter = 0;
            while(!_CancelToken.IsCancellationRequested) {
                try {
                    bool checkReconnect = false;

                    // The second condition resends when the server's known description reports
                    // offline, but only while no reconnect task is running, so the two do not
                    // compete; a null description compares as not false and triggers nothing.
                    if(_SendDescriptionRequired || (_InstanceSrv?.InstanceDescription?.Online == false && _NeedNewReconnectTask())) {
                        try {
                            if(await SendServerDescription()) {
                                _SendDescriptionRequired = false;
                            } else {
                                ASP_Logging.LogServerWarning("Provide InstanceDesc: Failed to send instance description, will retry...");
                                // Also keeps the wait loop below from ending early, so a failed
                                // send is retried after the full interval.
                                checkReconnect = true;
                            }
                        } catch(Exception ex) {
                            ASP_Logging.LogServerError("Provide InstanceDesc: Exception in SendServerDescription: " + ex.Message);
                            checkReconnect = true;
                        }
                    }

                    // all connections should be connected (e.g. Logger-Server and Control Connection) but within TwinCAT IoT pub/sub message client, Connected == CanSend:
                    // => message client can be "connected" but CanSend is false e.g. after loss of connection or wrong server cert's (used for check connection)
                    // => if Sending Service Connection is not connected (while connecting CanSend == false will be reported - but should then be connected after a short time)
                    // limit check on connected timeout to avoid frequent reconnects on temporary disconnects
                    if(!_InstanceSrv.Communication.AllConnectionConnected) {
                        notAllConnectionConnectedCounter++;
                    } else {
                        notAllConnectionConnectedCounter = 0;
                    }

                    // The counter is not reset here, so while the connections stay down every poll
                    // calls _SetupReconnectTask, which starts a new task only after the previous
                    // one has finished.
                    if(checkReconnect || notAllConnectionConnectedCounter > _MaxConnectionFailuresBeforeReconnect) {
                        if(checkReconnect) {
                            ASP_Logging.LogServerWarning("Provide InstanceDesc: Error sending ServerDescription. Reconnect required");
                        } else {
                            ASP_Logging.LogServerWarning("Provide InstanceDesc: Not all Server connections are connected. Reconnect required.");
                        }
                        _SetupReconnectTask();
                    }

                    // The counter starts at refreshDescCycles, so the first poll always fires.
                    if(refreshDescCounter >= refreshDescCycles) {
                        _InstanceSrv.RefreshInstanceDescNotification();
                        refreshDescCounter = 0;
                    }
                    refreshDescCounter++;

                    // Cancelling during the delay throws TaskCanceledException, which ends the
                    // loop. A description requested meanwhile (a storage or its cleanup changed
                    // state) ends the wait, so the state it shows goes out; a failed send is
                    // retried after the whole interval.
                    for(int waited = 0; waited < checkInterval && (checkReconnect || !_SendDescriptionRequired); waited += 100)
                        await Task.Delay(100, _CancelToken);
                } catch(TaskCanceledException) {
                    break;
                } catch(Exception ex) {
                    // Any other error is logged and followed by a 1 s pause; the counters keep
                    // their values, and the loop continues.
                    ASP_Logging.LogServerError("Provide InstanceDesc: Exception while Providing Descriptions: " + ex.Message);
                    try {
                        await Task.Delay(1000, _CancelToken);
                    } catch(TaskCanceledException) {
                        break;
                    }
                }
            }
            ASP_Logging.LogServerInfo("Provide InstanceDesc: Providing Descriptions stopped");
        }

        /// <summary>
        /// Makes up to 10 attempts, each preceded by a 100 ms delay. It returns false when
        /// cancellation breaks the loop or when all attempts fail. A disconnected server fails an
        /// attempt without logging, and an exception from the send counts as error code -1.
        /// </summary>
        private async Task<bool> SendServerDescription() {
            bool result = false;
            int counter = 0;
            do {
                counter++;
                try {
                    await Task.Delay(100, _CancelToken);
                } catch(OperationCanceledException) {
                    break;
                }
                if(!_InstanceSrv.Connected) {
                    result = false;
                } else {
                    // A fresh description is built on each attempt, so its timestamp and provider
                    // info are current; it is disposed right after sending.
                    using(TcIoTAlySPInstance_Desc instanceDesc = new TcIoTAlySPInstance_Desc(false)) {
                        instanceDesc.Timestamp = DateTime.Now;
                        instanceDesc.Online = true;
                        instanceDesc.Name = "TwinCAT Analytics Storage Provider";
                        instanceDesc.Version = _ServerVersion.ToString(3);
                        instanceDesc.Info = CreateProviderInfo();
                        int resultCode = 0;
                        try {
                            resultCode = _InstanceSrv.SendDeviceInstanceDescription(instanceDesc);
                        } catch {
                            resultCode = -1;
                        }
                        result = (resultCode == 0);
                        if(result == false) {
                            ASP_Logging.LogServerError("Provide InstanceDesc: Send Storage Provider Instance Description. Error Code: " + resultCode);
                        }
                    }
                }
            } while(!result && counter < 10);
            return result;
        }
        private TcIoTAlySP_Desc.AnalyticsStorageProviderInfo CreateProviderInfo() {
            // Without a rule engine instance the description reports NotSupported.
            var ruleInfo = _RuleEngineInstance?.RuleEngineInfo ?? TcIoTAlySPRuleEngineInfo.NotSupported;
            if(_StorageHandle != null) {
                return new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo(
                    _Settings.ProviderGuid,
                    _Settings.Service,
                    _StorageHandle.AvailableSlaveInfos,
                    _Settings.Comment,
                    _StorageHandle.DefaultStorageGuid,
                    ruleInfo,
                    LicenseState
                );
            } else {
                // Without a storage handle an empty storage list and Guid.Empty as the default
                // storage are sent.
                return new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo(
                    _Settings.ProviderGuid,
                    _Settings.Service,
                    new System.Collections.Generic.List<TwinCAT.Analytics.StorageProvider.Info.StorageSlaveInfo>(),
                    _Settings.Comment,
                    Guid.Empty,
                    ruleInfo,
                    LicenseState
                );
            }
        }
        #endregion
        #region Tools
        private void Communication_ConnectionEstablished(object sender, EventArgs e) {
            ASP_Logging.LogServerDebug("Provide InstanceDesc: Connection established");
            // Only raises the flag; Run sends within about 0.2 s.
            _SendDescriptionRequired = true;
        }
        private void Communication_ConnectionClosed(object sender, EventArgs eventArgs) {
            ASP_Logging.LogServerWarning("Provide InstanceDesc: Connection closed. " + ASP_Logging.GetThreadPoolStatus());
            // A closed connection starts a reconnect at once instead of waiting for Run's
            // disconnected-poll counter.
            _SetupReconnectTask();
        }
        private void _SetupReconnectTask() {
            // Prevents a reconnect from being started by a ConnectionClosed raised while the
            // service stops.
            if(_stopped || _CancelTokenSource.IsCancellationRequested) {
                ASP_Logging.LogServerDebug("Provide InstanceDesc: Skip reconnect setup because service is stopping.");
                return;
            }
            if(_NeedNewReconnectTask()) {
                _ReconnectTask = Task.Run(TryReconnect, _CancelToken);
            }
        }
        private bool _NeedNewReconnectTask() {
            // True when no reconnect task exists yet or the last one has finished.
            return _ReconnectTask == null || _ReconnectTask.IsCompleted;
        }
        #endregion
        #region EventHandler
        private void InstanceServer_InstanceDescReceived(object sender, StorageProviderInstanceDescEventArgs e) {
            // Only a non-empty description that reports Online=false triggers a resend.
            if (!e.EmptyData && !e.Description.Online) {
                // somebody set Online=false but service is running -> send updated instance desc with Online=true
                ASP_Logging.LogServerDebug("Provide InstanceDesc: Received description with Online=false although service is running, requesting update...");
                _SendDescriptionRequired = true;
            }
        }
        #endregion

        #region Reconnect
        /// <summary>
        /// Retries ReConnectAsync once a second until it returns 0 or the token is cancelled; on
        /// success it raises the flag and Run sends the description. Cancellation ends it silently,
        /// and a null Communication ends it after one error log.
        /// </summary>
        private async Task TryReconnect() {
            ASP_Logging.LogServerInfo("Provide InstanceDesc: Try reconnect");
            try {
                while(!_CancelTokenSource.IsCancellationRequested) {
                    if(_InstanceSrv.Communication == null) {
                        ASP_Logging.LogServerError("Provide InstanceDesc: Can not reconnect InstanceServer because Communication is null. Please restart the Storage Provider.");
                        return;
                    }
                    try {
                        int resultCode = await _InstanceSrv.Communication.ReConnectAsync(true, true, _CancelTokenSource.Token);
                        if(resultCode == 0) {
                            ASP_Logging.LogServerInfo("Provide InstanceDesc: Reconnected successfully");
                            _SendDescriptionRequired = true;
                            break;
                        } else {
                            ASP_Logging.LogServerDebug($"Provide InstanceDesc: Reconnect failed (Result:{resultCode}). Retrying...");
                        }
                    } catch(Exception ex) when (!(ex is OperationCanceledException)) {
                        ASP_Logging.LogServerDebug("Provide InstanceDesc: Exception while reconnecting: " + ex.Message + ". Retrying...");
                    }
                    await Task.Delay(1000, _CancelTokenSource.Token);
                }
            } catch(OperationCanceledException) { }
        }
        #endregion
        #region Reload / Update
        /// <summary>
        /// Updates the rule engine instance reference and marks the description as pending.
        /// The description itself is sent in the Run() loop.
        /// </summary>
        public void SetRuleEngineInstance(IRuleEngineInstance ruleEngineInstance) {
            _RuleEngineInstance = ruleEngineInstance;
            _SendDescriptionRequired = true;
        }
        #endregion

        #region Events
        public event EventHandler<ProviderErrorEventArgs> ProviderError;
        protected void OnProviderError(ProviderErrorEventArgs e) {
            ProviderError?.Invoke(this, e);
        }
        #endregion
        public void Dispose() {
            // Makes repeated calls harmless.
            if (_disposed) return;
            _disposed = true;
            // Stop comes first so the token is cancelled and the reconnect task ends at its next
            // await; the source is disposed only after that wait, while the tasks may still read
            // it.
            Stop();
            try {
                _ReconnectTask?.Wait(5000);
            } catch (AggregateException) { }
            _CancelTokenSource?.Dispose();
        }
    }
}
