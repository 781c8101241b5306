/*
 * Brings a storage provider online over an IoT messaging connection, announces it with a device
 * description, and routes incoming service commands to one handler object per command type.
 * Connect builds the instance server, waits for the link, connects storage, sends the description,
 * subscribes the command topics, starts the background providers and creates the handlers, then
 * attaches ServiceReceived and ConnectionClosed last. RecordProcessList and GetHistDataProcessDict
 * are handed to several providers and handlers, so a cancel, state or statistics request sees work
 * that another handler started. Disconnect cancels the shared token before stopping anything, and
 * a closed connection launches TryReconnect, which probes with a separate client before restoring
 * the main one.
 */
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.IoT.Communication.Subscriber;
using TwinCAT.IoT.Communication.PayLoad;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TwinCAT.Analytics.StorageProvider.Services.Helper;
using Communication = TwinCAT.IoT.Communication;

namespace TwinCAT.Analytics.StorageProvider
{
    public class AnalyticsStorageProviderServer
    {
        #region member
        private TcIoTAlySPInstanceServerEx InstanceSrv;
        private ProvideMessagesService MessagesProvider;
        private ProvideHistoricalStreamsService HistoricalStreamsProvider;
        private ProvideRecordingsService RecordingsProvider;
        private ProvideStatisticsService StatisticsProvider;
        private InfoService InfoFunction;
        private MessageService MessageFunction;
        private CancelService CancelFunction;
        private DeleteService DeleteFunction;
        private ReloadHistStreamService ReloadHistStreamFunction;
        private ReadStreamRecordsService ReadStreamRecordsFunction;
        private SetGetHistDataStateService SetGetHistDataStateFunction;
        private GetHistDataService GetHistoricalDataFunction;
        private RecordStreamService RecordStreamFunction;
        private AutoStartRecordingService AutoStartRecordingFunction;
        /// <summary>
        /// Shared by the recordings and statistics providers and the auto-start, record and cancel
        /// handlers; each receives this same instance in Connect.
        /// </summary>
        private RecordDataProcessList RecordProcessList = new RecordDataProcessList();
        /// <summary>
        /// Shared by the statistics provider and the cancel, set-state and get-historical-data
        /// handlers.
        /// </summary>
        private GetHistDataProcessDictionary GetHistDataProcessDict = new GetHistDataProcessDictionary();
        private Logger.InternalListLogger internalLogger;
        private CancellationTokenSource Cancellation = new CancellationTokenSource();
        /// <summary>
        /// Token of Cancellation; Disconnect cancels it, which ends the TryReconnect retry loops
        /// and keeps a reconnect task that has not started yet from running.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// Last reconnect task started by CommClient_ConnectionClosed; null until the first closed
        /// connection.
        /// </summary>
        private Task? ReConnectTask;
        #endregion

        public AnalyticsStorageProviderServer(AnalyticsStorageProviderSettings settings)
        {
            Settings = settings;
            Cancellation = new CancellationTokenSource();
            this.cancellationToken = this.Cancellation.Token;
        }

        public AnalyticsStorageProviderSettings Settings { get; }
        /// <summary>
        /// Checked on every incoming command; while false, ServiceReceived logs an error and drops
        /// the command, and it starts as false, so the host has to set it.
        /// </summary>
        public bool ValidLicence { get; set; } = false;

        public Version ServerVersion
        {
            // Version of the assembly that holds this class; CreateServerDescription sends its
            // first three parts.
            get { return Assembly.GetExecutingAssembly().GetName().Version!; }
        }

        /// <summary>
        /// Runs startup on the thread pool and yields false when the communication client never
        /// connects or the description send fails, leaving providers unstarted and events unhooked;
        /// true means every handler is in place.
        /// </summary>
        public Task<bool> Connect()
        {
            return Task.Run(async () =>
            {
                this.InstanceSrv = new TcIoTAlySPInstanceServerEx
                {
                    MainTopic = this.Settings.MainTopic,
                    ProviderGuid = this.Settings.ProviderGuid
                };

                this.InstanceSrv.Init(this.Settings.Communication);
                this.internalLogger = new Logger.InternalListLogger(255);
                ASP_Logging.LogServerDebug("Connect TwinCAT Analytics Storage Provider");
                // A fixed 10 s pause comes before the first Connected check.
                await Task.Delay(10000).ConfigureAwait(false);

                // Up to 60 ReConnect calls, 2 s apart: with the first pause, the wait before
                // giving up is at least 10 + 60 × 2 = 130 s, plus the time the ReConnect calls
                // themselves take.
                for (int waitCounter = 0; !this.InstanceSrv.Communication.Connected && waitCounter < 60; waitCounter++)
                {
                    this.InstanceSrv.Communication.ReConnect();
                    await Task.Delay(2000).ConfigureAwait(false);
                }

                if (this.InstanceSrv.Communication.Connected == false)
                {
                    ASP_Logging.LogServerError("Connect TwinCAT Analytics Storage Provider failed. Communication client not connected.");
                    return false;
                }

                // Storage is optional at this point; the providers and handlers below receive
                // Settings.Storage as it is.
                if(this.Settings.Storage != null)
                {
                    this.Settings.Storage.Connect();
                }

                Process currentProcess = Process.GetCurrentProcess();
                // The provider announces itself before subscribing or starting anything; a failed
                // send ends Connect here with false.
                if (!this.CreateServerDescription())
                {
                    return false;
                }

                this.RecordProcessList.RecordStartUpMode = Settings.RecordStartUpMode;
                this.InstanceSrv.AddStorageProviderServiceNotification2();

                // MessagesProvider and MessageFunction both read the internal logger's Logs
                // collection, so they see the same entries.
                this.MessagesProvider = new ProvideMessagesService(InstanceSrv, this.internalLogger.Logs);
                this.MessagesProvider.Start();
                this.HistoricalStreamsProvider = new ProvideHistoricalStreamsService(InstanceSrv, Settings.Storage);
                this.HistoricalStreamsProvider.Start();
                this.RecordingsProvider = new ProvideRecordingsService(InstanceSrv, RecordProcessList);
                this.RecordingsProvider.Start();
                this.StatisticsProvider = new ProvideStatisticsService(InstanceSrv, Settings.Storage, RecordProcessList, GetHistDataProcessDict, currentProcess);
                this.StatisticsProvider.Start();
                this.AutoStartRecordingFunction = new AutoStartRecordingService(InstanceSrv, Settings.Storage, Settings.ExecutionPath, RecordProcessList);
                this.AutoStartRecordingFunction.Run();
                
                this.InfoFunction = new InfoService(InstanceSrv, Settings.Storage);
                this.MessageFunction = new MessageService(InstanceSrv, this.internalLogger.Logs);
                this.CancelFunction = new CancelService(RecordProcessList, GetHistDataProcessDict);
                this.DeleteFunction = new DeleteService(Settings.Storage);
                this.ReloadHistStreamFunction = new ReloadHistStreamService(HistoricalStreamsProvider);
                this.ReadStreamRecordsFunction = new ReadStreamRecordsService(InstanceSrv, Settings.Storage);
                this.SetGetHistDataStateFunction = new SetGetHistDataStateService(GetHistDataProcessDict);
                this.GetHistoricalDataFunction = new GetHistDataService(InstanceSrv, Settings.Storage, GetHistDataProcessDict);
                // RecordStreamFunction receives the recordings provider, the auto-start service
                // and the shared list, so it depends on all three having been created above.
                this.RecordStreamFunction = new RecordStreamService(InstanceSrv, Settings.Storage, RecordProcessList, RecordingsProvider, AutoStartRecordingFunction, Settings.RecordStartUpMode);

                // Subscribed after the service fields above are assigned, so no command can reach
                // a null field.
                this.InstanceSrv.ServiceReceived += this.StorageProviderServerClient_ServiceReceived;

                // Attached last, so a connection loss during startup does not start TryReconnect.
                this.InstanceSrv.Communication.ConnectionClosed += this.CommClient_ConnectionClosed;

                return true;
            });
        }

        /// <summary>
        /// Expects Connect to have run at least until InstanceSrv and internalLogger were created,
        /// since both are used without null checks; the providers are null-checked because Connect
        /// can stop before creating them.
        /// </summary>
        public Task Disconnect()
        {
            return Task.Run(() =>
            {
                // Cancelled first so that a running TryReconnect loop stops retrying and a queued
                // reconnect task does not start.
                Cancellation.Cancel();

                ASP_Logging.LogServerInfo("Disconnect TwinCAT Analytics Storage Provider");

                this.MessagesProvider?.Stop();
                this.internalLogger.Detach();
                this.internalLogger.Close();

                // Unhooked before the instance server is disposed, so a ConnectionClosed raised
                // from here on starts no reconnect.
                this.InstanceSrv.Communication.ConnectionClosed -= this.CommClient_ConnectionClosed;
                this.HistoricalStreamsProvider?.Stop();
                this.RecordingsProvider?.Stop();
                this.StatisticsProvider?.Stop();

                if (this.InstanceSrv != null)
                {
                    this.InstanceSrv.Dispose();
                }

                if(this.Settings.Storage != null)
                {
                    this.Settings.Storage.Disconnect();
                }
            });
        }

        /// <summary>
        /// Commands pass only after the licence check; each ServiceType value with a branch goes to
        /// exactly one handler along with the raw payload, and any other type is ignored without a
        /// log entry.
        /// </summary>
        private void StorageProviderServerClient_ServiceReceived(object sender, Communication.TcIotAlySPInstanceServiceEventArgs e)
        {
            if (this.ValidLicence == false)
            {
                ASP_Logging.LogServerError("No valid License");
                return;
            }
            if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.Info)
            {
                InfoFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.Messages)
            {
                MessageFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.Delete)
            {
                DeleteFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.Cancel)
            {
                CancelFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.ReloadHistoricalStreams)
            {
                ReloadHistStreamFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.ReadStreamRecords)
            {
                ReadStreamRecordsFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.SetGetHistoricalDataState)
            {
                SetGetHistDataStateFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.ReadHistoricalData)
            {
                GetHistoricalDataFunction.Execute(e.Data);
            }
            else if (e.Type == Communication.TcIotAlySPInstanceServiceEventArgs.ServiceType.RecordData)
            {
                RecordStreamFunction.Execute(e.Data);
            }
        }

        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            // A new reconnect task starts only if none exists or the last one has completed.
            if (ReConnectTask == null || ReConnectTask.IsCompleted)
            {
                ASP_Logging.LogServerInfo("MAIN COM connection closed");
                ASP_Logging.LogServerInfo("MAIN COM try reconnect");
                // Because cancellationToken is passed, once Disconnect has cancelled it a
                // reconnect task that has not started yet never runs TryReconnect.
                ReConnectTask = Task.Run(TryReconnect, cancellationToken);
            }
        }

        /// <summary>
        /// Builds a fresh description marked online and stamped with local time, then sends it
        /// through the instance server; any nonzero result is logged with its code and gives false.
        /// The using block disposes the description after the send.
        /// </summary>
        private bool CreateServerDescription()
        {
            // now send the resulting Device Instance Description to the Cloud
            using (TcIoTAlySPInstance_Desc instDesc = new TcIoTAlySPInstance_Desc())
            {
                instDesc.Timestamp = DateTime.Now;
                instDesc.Online = true;
                instDesc.Name = "TwinCAT Analytics Storage Provider";
                instDesc.Version = this.ServerVersion.ToString(3);
                instDesc.Info = this.CreateProviderInfo();

                int result = InstanceSrv.SendDeviceInstanceDescription(instDesc);
                if (result != 0)
                {
                    ASP_Logging.LogServerError("Send Analytics Storage Provider Instance Description. Error Code: " + result.ToString());
                    return false;
                }
            }
            return true;
        }

        private TcIoTAlySP_Desc.AnalyticsStorageProviderInfo CreateProviderInfo()
        {
            // Enum.GetName yields the member name of the storage type, or null when the value is
            // not a defined member of DataStorageTypes.
            var obj = new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo(this.Settings.ProviderGuid, this.Settings.Service, Enum.GetName(typeof(Storage.DataStorageTypes), Settings.Storage.StorageType), this.Settings.Comment);
            return obj;
        }

        /// <summary>
        /// Checks reachability with a separate client created from the same communication settings
        /// before it touches the main client. The inner loop retries ConnectAsync about once a
        /// second until it returns 0 or Disconnect cancels. The main client is reconnected and the
        /// description resent only if the probe ends up connected. An exception restarts the whole
        /// attempt unless cancellation was requested, and a pass without an exception always leaves
        /// the loop, whether or not it succeeded.
        /// </summary>
        private async void TryReconnect()
        {
            bool successful = false;

            while (true)
            {
                try
                {
                    using (var checkCom = this.Settings.Communication.CreateInstance())
                    {
                        int result = await checkCom.ConnectAsync();
                        while (!this.cancellationToken.IsCancellationRequested && result != 0)
                        {
                            Thread.Sleep(1000);
                            result = await checkCom.ConnectAsync();
                            if (result != 0)
                            {
                                ASP_Logging.LogServerDebug($"Connect Result:{result} - Try Reconnect...");
                            }
                            else
                            {
                                ASP_Logging.LogServerDebug("Connect Result:0");
                            }
                        }

                        // False when cancellation ended the retry loop before a connect succeeded,
                        // in which case the main client is left as it is.
                        successful = checkCom.Connected;
                    }

                    if (successful)
                    {
                        await this.InstanceSrv.Communication.ReConnectAsync(true);
                        // After a successful first send, the description is sent a second time one
                        // second later; if the first send fails, no second send follows.
                        if (this.CreateServerDescription())
                        {
                            Thread.Sleep(1000);
                            this.CreateServerDescription();
                        }
                    }
                    break;
                }
                catch(Exception ex)
                {
                    ASP_Logging.LogServerDebug("Try Reconnect Exception: " + ex.Message);
                    if (!this.cancellationToken.IsCancellationRequested)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
    }
}
