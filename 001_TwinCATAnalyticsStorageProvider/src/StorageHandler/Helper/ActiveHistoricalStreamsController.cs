/*
 * Keeps a local, guid-keyed copy of the historical streams that a storage handle reports as
 * active, and passes start, pause, continue, restart, stop, update and cancel requests for those
 * streams on to that handle. Reload fills the copy, and the handle's
 * NewActiveHistoricalStreamReceived push then keeps it current, each push ending with
 * ActiveHistoricalStreamsUpdated being raised with the new set. The result-topic overloads first
 * find a stream's global guid by its topic, and most guid overloads then set a local status before
 * calling the handle with the stream's storage guid and topic. The start methods choose MQTT
 * connection settings from the broker manager, or none for internal streaming, and ask the handle
 * to run a stream by record or by recording. Start has to be called before pushes are received,
 * and each method here touches the dictionary only while holding one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    public class ActiveHistoricalStreamsController : IHistoricalStreamMan
    {
        /// <summary>
        /// Taken from cancelTokenSource in Start and read only by the Stop task. Until Start runs
        /// it is the default token, which never reports cancellation.
        /// </summary>
        CancellationToken cancelToken;
        /// <summary>
        /// Created once per instance and cancelled in Close. It is never recreated, so if Start
        /// runs again after Close, the token it takes is already cancelled and Stop returns without
        /// waiting.
        /// </summary>
        private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

        IStorageHandle StorageHdl;
        IBrokerMan BrokerManager;

        /// <summary>
        /// Guards _HistStreams. C# lock is reentrant on the same thread, so the private helpers can
        /// take it again while NewActiveHistStreamReceived already holds it.
        /// </summary>
        private object objHistStreamDictLock = new object();
        /// <summary>
        /// Keyed by each stream's GlobalHistoricalStreamGuid, the same guid that the guid overloads
        /// below take and that StartHistoricalRecordStream returns.
        /// </summary>
        private Dictionary<Guid, HistoricalStream> _HistStreams = new Dictionary<Guid, HistoricalStream>();

        /// <summary>
        /// Raised only from NewActiveHistStreamReceived, while the dictionary lock is still held,
        /// so handlers run inside that lock.
        /// </summary>
        public event EventHandler<Storage.EvtArgs.ActiveHistoricalStreamsUpdateEventArgs> ActiveHistoricalStreamsUpdated;
        /// <summary>
        /// Only stores the two collaborators. No event is subscribed until Start is called.
        /// </summary>
        public ActiveHistoricalStreamsController(IStorageHandle storageHdl, IBrokerMan brokerMan)
        {
            StorageHdl = storageHdl;
            BrokerManager = brokerMan;
        }

        //--- Start Stop ---------------------------------------------------------------------------------------
        #region Start Stop Controll
        #region Start / Close
        public void Start()
        {
            // Reload runs before the subscription, so a push cannot be merged into a dictionary
            // that Reload is about to clear. If Reload throws, no handler is attached and the
            // exception reaches the caller after being written to the console.
            try
            {
                this.Reload();

                StorageHdl.NewActiveHistoricalStreamReceived += this.NewActiveHistStreamReceived;

                cancelToken = cancelTokenSource.Token;
            }
            catch (Exception ex)
            {
                Console.WriteLine("RecordDataManager Start Error: " + ex.ToString());
                throw;
            }
        }

        public void Close()
        {
            // Unsubscribing first stops further pushes from changing the dictionary. Cancelling
            // the source then ends any Stop task still polling.
            StorageHdl.NewActiveHistoricalStreamReceived -= this.NewActiveHistStreamReceived;

            cancelTokenSource.Cancel();
        }
        #endregion

        #region Stop
        public Task Stop()
        {
            // Cancels every stream in storage, then waits until the dictionary becomes empty or
            // Close has been called. The dictionary is emptied only when the storage handle
            // reports the new active set through NewActiveHistStreamReceived.
            return Task.Run(async () =>
            {
                // This asks storage to cancel everything but leaves the local dictionary
                // unchanged, so the loop below waits for the storage push to empty it.
                this.CancelAllHistoricalStreams();

                int count = 0;
                // Items is read again on every pass. Once Close has run, no push will arrive to
                // empty it, so the token check is the only other way out of the loop.
                while (this.Items.Any() && !cancelToken.IsCancellationRequested)
                {
                    count++;
                    // The first 15 checks follow each other without a pause. After that, each
                    // check waits 500 ms. The task finishes when the dictionary is empty, or when
                    // Close has unsubscribed from the pushes that would empty it.
                    if (count > 15)
                    {
                        await Task.Delay(500);
                    }
                }
            });
            
        }
        #endregion
        #endregion Start Stop Controll


        //--- IHistoricalStreamMan  ---------------------------------------------------------------------------
        #region IHistoricalStreamMan
        //--- Client Connection des StorageContollers ----------------
        #region Storage Client Connection
        public void Reload()
        {
            // Clear and refill happen under one lock, so no reader sees a half-built set. Two
            // active streams with the same global guid would make Add throw and leave the
            // dictionary partly filled.
            lock (objHistStreamDictLock)
            {
                _HistStreams.Clear();
                foreach (var hs in StorageHdl.AllActiveHistStreams)
                {
                    _HistStreams.Add(hs.GlobalHistoricalStreamGuid, hs);
                }
            }
        }
        #endregion


        //--- PLC Interface Methoden ---------------------------------------------
        #region PLC Interface
        #region Common
        public IEnumerable<HistoricalStream> Items
        {
            // Returns the dictionary's own value collection, not a copy. The lock covers only
            // fetching it, so callers enumerate it after the lock is released and see later
            // changes through it.
            get
            {
                lock (objHistStreamDictLock)
                {
                    return _HistStreams.Values;
                }
            }
        }

        public HistoricalStream this[Guid key]
        {
            get
            {
                lock (objHistStreamDictLock)
                {
                    // An unknown key throws KeyNotFoundException. Every guid control method below
                    // relies on this getter, so an unknown guid fails there before anything is
                    // sent to storage.
                    return _HistStreams[key];
                }
            }
            set
            {
                lock (objHistStreamDictLock)
                {
                    // The setter only replaces an entry. A null value, an unknown key or a value
                    // equal to the stored one by != leaves the dictionary unchanged, and no entry
                    // is ever added here.
                    if (value != null && _HistStreams.ContainsKey(key) && _HistStreams[key] != value)
                    {
                        _HistStreams[key] = value;
                    }
                }
            }
        }

        public bool Any()
        {
            lock (objHistStreamDictLock)
            {
                return _HistStreams.Any();
            }
        }
        #endregion Common


        #region Helper Common
        //--- Core
        public bool Exists(Guid historicalStreamGuid)
        {
            lock (objHistStreamDictLock)
            {
                return _HistStreams.ContainsKey(historicalStreamGuid);
            }
        }

        /// <summary>
        /// Reports success when the guid is already present, without replacing the stored stream.
        /// Otherwise it returns TryAdd's result.
        /// </summary>
        private bool addHistStream(HistoricalStream histStream)
        {
            lock (objHistStreamDictLock)
            {
                try
                {
                    if (_HistStreams.ContainsKey(histStream.GlobalHistoricalStreamGuid))
                    {
                        return true;
                    }

                    return _HistStreams.TryAdd(histStream.GlobalHistoricalStreamGuid, histStream);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces the stored stream when its guid is known, and otherwise adds it through
        /// addHistStream. Either way the newest pushed object ends up stored under that guid.
        /// </summary>
        private bool updateOrAddActiveHistStream(HistoricalStream histStream)
        {
            lock (objHistStreamDictLock)
            {
                try
                {
                    if (_HistStreams.ContainsKey(histStream.GlobalHistoricalStreamGuid))
                    {
                        _HistStreams[histStream.GlobalHistoricalStreamGuid] = histStream;

                        return true;
                    }

                    return this.addHistStream(histStream);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Also returns true when the guid is absent, so callers cannot tell removal from absence.
        /// </summary>
        private bool removeHistStream(Guid histStreamGuid)
        {
            lock (objHistStreamDictLock)
            {
                try
                {
                    if (_HistStreams.ContainsKey(histStreamGuid))
                    {
                        return _HistStreams.Remove(histStreamGuid);
                    }

                    return true;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        #endregion



        /// <summary>
        /// Matches on HistoricalStreamTopic by exact string comparison. The matches are copied
        /// under the lock and then checked outside it. When several streams share a topic, the
        /// first one in dictionary enumeration order wins, which is not a defined order.
        /// </summary>
        public bool GetHistoricalStreamByResult(string resultTopic, out Guid histStreamGuid)
        {
            List<HistoricalStream> foundHistStreams;
            lock (objHistStreamDictLock)
            {
                foundHistStreams = _HistStreams.Where(s => s.Value.HistoricalStreamTopic == resultTopic).Select(s => s.Value).ToList();
            }

            if (foundHistStreams.Any())
            {
                histStreamGuid = foundHistStreams.First().GlobalHistoricalStreamGuid;
                return true;
            }

            // On no match the out value is Guid.Empty and the result is false. Callers check the
            // bool and never use the empty guid.
            histStreamGuid = Guid.Empty;
            return false;
        }

        public bool Exists(string resultTopic)
        {
            // The guid is found and then dropped. Only the bool that says whether the topic
            // matched is returned.
            return GetHistoricalStreamByResult(resultTopic, out var histStreamGuid);
        }

        //--- Pause Methoden
        #region Pause Methoden
        public void Pause(string resultTopic)
        {
            // An unknown topic is only logged. The caller gets no exception and no return value.
            if (GetHistoricalStreamByResult(resultTopic, out var histStreamGuid))
            {
                PauseHistoricalStream(histStreamGuid);
            }
            else
            {
                ASP_Logging.LogServerError("Pause Historical Stream: Cannot find started ResultTopic");
            }
        }

        public void PauseHistoricalStream(Guid historicalStreamGuid)
        {
            // The local status is changed before the storage call, so it already shows Paused even
            // if that call throws.
            this[historicalStreamGuid].Status = ASP_Enum.HistStreamState.Paused;

            // The same stored object is fetched again, so it already carries the Paused status.
            var histStream = this[historicalStreamGuid];

            // Storage identifies the stream by its storage guid and topic, not by the global guid
            // that keys the local dictionary.
            StorageHdl.HistoricalStream_Pause(histStream.StorageGuid, histStream.HistoricalStreamTopic);
        }
        #endregion Pause Methoden

        //--- Cont Methoden
        #region Continue Methoden
        public void Continue(string resultTopic)
        {
            // Only the guid is passed on, so the optional limits stay 0 and no update request is
            // sent before the continue.
            if (GetHistoricalStreamByResult(resultTopic, out var histStreamGuid))
            {
                this.ContinueHistoricalStream(histStreamGuid);
            }
            else
            {
                ASP_Logging.LogServerError("Continue Historical Stream: Cannot find started ResultTopic");
            }
        }

        /// <summary>
        /// Declared async void, so the caller gets control back at the first await and cannot wait
        /// for the continue request or catch its exceptions; they are therefore caught and logged
        /// here. An unknown guid throws KeyNotFoundException from the indexer before anything is
        /// sent.
        /// </summary>
        public async void ContinueHistoricalStream(Guid historicalStreamGuid, int maxSampleCount = 0, int maxPackageSize_kb = 0, int sendDuration_ms = 0)
        {
            try
            {
                // Because the indexer throws inside this try, an unknown guid is logged here
                // rather than thrown to the caller.
                this[historicalStreamGuid].Status = ASP_Enum.HistStreamState.Running;

                var histStream = this[historicalStreamGuid];

                // Both limits must be positive. For example, (guid, 100, 64, 0) sends an update
                // with a send duration of 0, waits 10 ms and then continues, while (guid, 100, 0,
                // 500) skips the update completely. Note that the update uses the global guid, not
                // the storage guid.
                if (maxSampleCount > 0 && maxPackageSize_kb > 0)
                {
                    StorageHdl.HistoricalStream_Update(histStream.GlobalHistoricalStreamGuid, histStream.HistoricalStreamTopic, maxSampleCount, maxPackageSize_kb, sendDuration_ms);

                    await Task.Delay(10);
                }

                StorageHdl.HistoricalStream_Continue(histStream.StorageGuid, histStream.HistoricalStreamTopic);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Continue Historical Stream: " + ex.Message, ex.StackTrace);
            }
        }
        #endregion Cont Methoden

        //--- Restart Methoden
        #region Restart Methoden
        public void Restart(string resultTopic, long restartTimestamp, long userSampleTime)
        {
            // An unknown topic is only logged, so the restart request is never sent.
            if (GetHistoricalStreamByResult(resultTopic, out var histStreamGuid))
            {
                RestartHistoricalStream(histStreamGuid, restartTimestamp, userSampleTime);
            }
            else
            {
                ASP_Logging.LogServerError("Restart Historical Stream: Cannot find started ResultTopic");
            }
        }

        public void RestartHistoricalStream(Guid historicalStreamGuid, long restartTimestamp, long userSampleTime)
        {
            // A restart sets the status to Restarting, not Running.
            this[historicalStreamGuid].Status = ASP_Enum.HistStreamState.Restarting;

            var histStream = this[historicalStreamGuid];

            // Both timestamps are passed to storage unchanged. This class does not check their
            // range or order.
            StorageHdl.HistoricalStream_Restart(histStream.StorageGuid, histStream.HistoricalStreamTopic, restartTimestamp, userSampleTime);
        }
        #endregion Restart Methoden

        //--- Stop Methoden
        #region Stop Methoden
        public void Stop(string resultTopic)
        {
            // This overload takes a topic and returns nothing. The parameterless Stop overload
            // returns a Task and cancels every stream.
            if (GetHistoricalStreamByResult(resultTopic, out var histStreamGuid))
            {
                StopHistoricalStream(histStreamGuid);
            }
            else
            {
                ASP_Logging.LogServerError("Stop Historical Stream: Cannot find started ResultTopic");
            }
        }

        public void StopHistoricalStream(Guid historicalStreamGuid)
        {
            // The status becomes Stopping, not a final state. The entry stays in the dictionary
            // until a later push leaves it out.
            this[historicalStreamGuid].Status = ASP_Enum.HistStreamState.Stopping;

            var histStream = this[historicalStreamGuid];

            StorageHdl.HistoricalStream_Stop(histStream.StorageGuid, histStream.HistoricalStreamTopic);
        }
        #endregion Stop Methoden

        //--- Update Methoden
        #region Update Methoden
        public void Update(string resultTopic, int maxSampleCount, int maxPackageSize_kb, int sendDuration_ms)
        {
            // An unknown topic is only logged, so no update is sent.
            if (GetHistoricalStreamByResult(resultTopic, out var histStreamGuid))
            {
                HistoricalStream_Update(histStreamGuid, maxSampleCount, maxPackageSize_kb, sendDuration_ms);
            }
            else
            {
                ASP_Logging.LogServerError("Update Historical Stream: Cannot find started ResultTopic");
            }
        }

        /// <summary>
        /// Unlike the other guid controls, this changes no local status. It sends the global guid
        /// rather than the storage guid, and an unknown guid throws from the indexer.
        /// </summary>
        public void HistoricalStream_Update(Guid historicalStreamGuid, int maxSampleCount, int maxPackageSize_kb, int sendDuration_ms)
        {
            var histStream = this[historicalStreamGuid];

            StorageHdl.HistoricalStream_Update(histStream.GlobalHistoricalStreamGuid, histStream.HistoricalStreamTopic, maxSampleCount, maxPackageSize_kb, sendDuration_ms);
        }
        #endregion Update Methoden





        //--- Start Methoden
        #region Start Methoden
        public Guid StartHistoricalRecordStream(long recordID,
                                                long startTimestamp,
                                                long endTimestamp,
                                                string resultTopic,
                                                string topic,
                                                Guid layout,
                                                string streamSystemID,
                                                ASP_Enum.SymbolMode mode,
                                                List<HistoricalSymbol> symbols,
                                                ASP_Enum.RawDataFormat outputFormat,
                                                uint maxSampleCount,
                                                long userSampleTime,
                                                long recordingId = -1,
                                                Guid brokerGuid = default,
                                                bool streamInternally = false,
                                                bool pauseMode = false)
        {
            //--- Management zum Starten
            var histStreamGuid = Guid.NewGuid(); // Wird hier für History Main generiert

            // Connection settings are chosen in this order: none when streaming internally, then
            // the broker named by brokerGuid, then the master broker. For example, brokerGuid set
            // together with streamInternally true still gives null.
            var connSettings = new ASPMqttConnectionSettings();
            
            if (streamInternally)
            {
                connSettings = null;
            }
            else if (brokerGuid != Guid.Empty)
            {
                // What GetBroker does with an unknown guid is decided by the broker manager, not
                // by this class.
                connSettings = BrokerManager.GetBroker(brokerGuid).ConnSettings;
            }
            else
            {
                connSettings = BrokerManager.MasterBroker.ConnSettings;
            }

            var storageGuid = Guid.Empty;

            // A record id takes priority. With recordID 5 and recordingId 7 the record path runs
            // and the recording id is ignored, while recordID 0 and recordingId 7 run the
            // recording path.
            if (recordID > 0)
            {
                storageGuid = StorageHdl.Run_HistoricalStream_byRecord(historyMainGuid: histStreamGuid,
                                                                       recordID: recordID,
                                                                       topic: topic,
                                                                       connSettings: connSettings,
                                                                       layout: layout,
                                                                       streamSystemID: streamSystemID,
                                                                       mode: mode,
                                                                       outputFormat: outputFormat,
                                                                       maxSampleCount: maxSampleCount,
                                                                       userSampleTime: userSampleTime,
                                                                       startTimestamp: startTimestamp,
                                                                       endTimestamp: endTimestamp,
                                                                       resultTopic: resultTopic,
                                                                       symbols: symbols,
                                                                       pauseMode: pauseMode);
            }
            else if (recordingId > 0)
            {
                storageGuid = StorageHdl.Run_HistoricalStream_byRecording(historyMainGuid: histStreamGuid,
                                                                          recordingID: recordingId,
                                                                          connSettings: connSettings,
                                                                          mode: mode,
                                                                          outputFormat: outputFormat,
                                                                          maxSampleCount: maxSampleCount,
                                                                          userSampleTime: userSampleTime,
                                                                          startTimestamp: startTimestamp,
                                                                          endTimestamp: endTimestamp,
                                                                          resultTopic: resultTopic,
                                                                          symbols: symbols,
                                                                          pauseMode: pauseMode);
            }
            else
            {
                // With neither id positive, storageGuid stays empty, so the error below is logged
                // as well and Guid.Empty is returned.
                ASP_Logging.LogServerWarning("HistoricalStream could not start, no Record or Recording defined.");
            }

            // A storage guid of Guid.Empty from the handle is treated as a failed start.
            if (storageGuid == Guid.Empty)
            {
                ASP_Logging.LogServerError("Cannot start historicalStream to resultTopic: " + resultTopic);
                return Guid.Empty;
            }

            // Returns the global guid created above, not the storage guid. Nothing is added to the
            // dictionary here; the stream shows up only through Reload or a later storage push.
            return histStreamGuid;
        }


        public (Guid GlobalHistoricalStream, long FileCount)  GetHistoricalStreamTopic(long recordID,
                                                long startTimestamp,
                                                long endTimestamp,
                                                string resultTopic,
                                                string topic,
                                                Guid layout,
                                                string streamSystemID,
                                                ASP_Enum.SymbolMode mode,
                                                List<HistoricalSymbol> symbols,
                                                ASP_Enum.RawDataFormat outputFormat,
                                                uint maxSampleCount,
                                                long userSampleTime,
                                                long recordingId = -1,
                                                Guid brokerGuid = default,
                                                bool streamInternally = false,
                                                bool pauseMode = false)
        {
            //--- Management zum Starten
            var histStreamGuid = Guid.NewGuid(); // Wird hier für History Main generiert

            // Broker settings are chosen exactly as in StartHistoricalRecordStream, but they are
            // used only on the recording path below.
            var connSettings = new ASPMqttConnectionSettings();

            if (streamInternally)
            {
                connSettings = null;
            }
            else if (brokerGuid != Guid.Empty)
            {
                connSettings = BrokerManager.GetBroker(brokerGuid).ConnSettings;
            }
            else
            {
                connSettings = BrokerManager.MasterBroker.ConnSettings;
            }


            // A record id gives (Guid.Empty, -1) without asking storage, even if a recording id is
            // also set. A file count of -1 marks that no information was obtained.
            if (recordID > 0)
            {
                return (Guid.Empty, -1);
            }
            else if (recordingId > 0)
            {
                // The handle is given a freshly generated history-main guid, and the tuple it
                // returns is passed through unchanged.
                var (globalHistoricalStream, fileCount) = StorageHdl.GetRecordingInfo_DB(historyMainGuid: histStreamGuid,
                                                                          recordingID: recordingId,
                                                                          connSettings: connSettings,
                                                                          mode: mode,
                                                                          outputFormat: outputFormat,
                                                                          maxSampleCount: maxSampleCount,
                                                                          userSampleTime: userSampleTime,
                                                                          startTimestamp: startTimestamp,
                                                                          endTimestamp: endTimestamp,
                                                                          resultTopic: resultTopic,
                                                                          symbols: symbols,
                                                                          pauseMode: pauseMode);

                return (globalHistoricalStream, fileCount);

            }
            else
            {
                // With neither id positive, both a warning and an error are logged before the
                // empty result is returned.
                ASP_Logging.LogServerWarning("HistoricalStream could not start, no Record or Recording defined.");
                ASP_Logging.LogServerError("Cannot start historicalStream");

                return (Guid.Empty, -1);
            }
        }


        /// <summary>
        /// A thin wrapper that runs the recording path of StartHistoricalRecordStream.
        /// </summary>
        public Guid StartHistoricalRecordingStream(long recordingId,
                                                   long startTimestamp,
                                                   long endTimestamp,
                                                   string resultTopic,
                                                   ASP_Enum.SymbolMode mode,
                                                   List<HistoricalSymbol> symbols,
                                                   ASP_Enum.RawDataFormat outputFormat,
                                                   uint maxSampleCount,
                                                   long userSampleTime,
                                                   Guid brokerGuid = default,
                                                   bool streamInternally = false,
                                                   bool pauseMode = false)
        {
            //--- Management zum Starten
            return StartHistoricalRecordStream(recordID: -1,
                                        startTimestamp: startTimestamp,
                                        endTimestamp: endTimestamp,
                                        resultTopic: resultTopic,
                                        topic: "",
                                        layout: Guid.Empty,
                                        streamSystemID: "",
                                        mode: mode,
                                        symbols: symbols,
                                        outputFormat: outputFormat,
                                        maxSampleCount: maxSampleCount,
                                        userSampleTime: userSampleTime,
                                        recordingId: recordingId,
                                        brokerGuid: brokerGuid,
                                        streamInternally: streamInternally,
                                        pauseMode: pauseMode);
        }

        #endregion Start Methoden

        //--- Cancel Methoden
        #region Cancel Methoden
        public bool CancelHistoricalStream(string resultTopic)
        {
            // A topic with no active stream is logged at debug level only and returns false, so
            // cancelling twice is harmless.
            if (GetHistoricalStreamByResult(resultTopic, out var histStreamGuid))
            {
                return CancelHistoricalStream(histStreamGuid);
            }
            else
            {
                ASP_Logging.LogServerDebug("Running Historical Stream (result Topic: " + resultTopic + ") not Cancelled, because it was not active. It was probably stopped already.");
                return false;
            }
        }

        /// <summary>
        /// Returns true once the cancel request has been sent, and false for an unknown guid, in
        /// which case nothing is sent.
        /// </summary>
        public bool CancelHistoricalStream(Guid historicalStreamGuid)
        {
            if (this.Exists(historicalStreamGuid))
            {
                // The status is set to Finished locally. The entry stays in the dictionary until
                // the next push from the storage handle leaves it out.
                this[historicalStreamGuid].Status = ASP_Enum.HistStreamState.Finished;

                var histStream = this[historicalStreamGuid];

                StorageHdl.HistoricalStream_Cancel(histStream.StorageGuid, histStream.HistoricalStreamTopic);

                return true;
            }

            return false;
        }

        public void CancelAllHistoricalStreams()
        {
            // Goes straight to storage without touching the local dictionary or its statuses.
            StorageHdl.HistoricalStream_CancelAll();
        }

        /// <summary>
        /// Cancels only the streams that belong to the given storage. The local dictionary is left
        /// unchanged here too.
        /// </summary>
        public void CancelAllHistoricalStreams_Storage(Guid storageGuid)
        {
            StorageHdl.HistoricalStream_CancelAll_Storage(storageGuid);
        }
        #endregion Cancel Methoden


        //--- Utility Methoden
        #region Utility Methoden
        public string CreatePayload_StartHistoricalStream(string topic,
                                                        Guid layout,
                                                        string streamSystemID,
                                                        ASP_Enum.SymbolMode mode,
                                                        ASP_Enum.RawDataFormat outputFormat,
                                                        uint maxSampleCount,
                                                        long userSampleTime,
                                                        long recordID,
                                                        long recordingID,
                                                        long startTimestamp,
                                                        long endTimestamp,
                                                        string resultTopic,
                                                        List<HistoricalSymbol> symbols,
                                                        Guid brokerGuid = default,
                                                        bool streamInternally = false,
                                                        bool pauseMode = false)
        {
            // Broker settings are chosen exactly as in the start methods.
            var connSettings = new ASPMqttConnectionSettings();
            
            if (streamInternally)
            {
                connSettings = null;
            }
            else if (brokerGuid != Guid.Empty)
            {
                connSettings = BrokerManager.GetBroker(brokerGuid).ConnSettings;
            }
            else
            {
                connSettings = BrokerManager.MasterBroker.ConnSettings;
            }

            // A new global guid is created for each call and not returned, so two calls with the
            // same arguments give payloads with different guids. Only the payload text is
            // produced; no stream is registered here.
            return StorageHdl.GetPayload_HistoricalRun(globalHistStreamGuid: Guid.NewGuid(), 
                                                       topic: topic, 
                                                       layout: layout, 
                                                       streamSystemID: streamSystemID, 
                                                       mode: mode, 
                                                       outputFormat: outputFormat, 
                                                       maxSampleCount: maxSampleCount, 
                                                       userSampleTime: userSampleTime, 
                                                       recordID: recordID,
                                                       recordingID: recordingID,
                                                       startTimestamp: startTimestamp,
                                                       endTimestamp: endTimestamp,
                                                       resultTopic: resultTopic,
                                                       symbols: symbols,
                                                       connSettings: connSettings,
                                                       pauseMode: pauseMode);
        }


        #endregion Utility Methoden
        #endregion
        #endregion IHistoricalStreamMan

        #region Controll ActiveHistStream
        /// <summary>
        /// Merges the full set of active streams pushed by storage into the dictionary, all under
        /// the dictionary lock.
        /// </summary>
        private void NewActiveHistStreamReceived(object sender, StorageSlave.EvtArgs.NewHistStreamsEventArgs e)
        {
            lock (objHistStreamDictLock)
            {
                // toAdd uses the type's default equality, so it holds pushed streams that are new
                // or differ from the stored object. toRemove compares by guid through
                // HistoricalStreamGuidComparer, so it holds stored streams whose guid is missing
                // from the push.
                var toAdd = e.HistoricalStreams.Except(_HistStreams.Values).ToList(); 
                var toRemove = _HistStreams.Values.Except(e.HistoricalStreams, new HistoricalStreamGuidComparer()).ToList();

                // Worked case: held {A, B}, push {B2, C}, where B2 has B's guid. B2 replaces B, C
                // is added and A is removed, giving {B2, C}.
                foreach (HistoricalStream toAddHistStream in toAdd)
                {
                    updateOrAddActiveHistStream(toAddHistStream);
                }

                foreach (HistoricalStream toRemoveHistStreamGuid in toRemove)
                {
                    this.removeHistStream(toRemoveHistStreamGuid.GlobalHistoricalStreamGuid);
                }

                //--- ACTIVE HISTORICAL STREAM Update Trigger!!!
                TcIoTAlySPActiveHistStreams_Desc activeHistStreams = new TcIoTAlySPActiveHistStreams_Desc(false);
                // ToList copies the values, so the descriptor sent to handlers does not change
                // with later pushes.
                activeHistStreams.ActiveHistStreams = this._HistStreams.Values.ToList();

                ActiveHistoricalStreamsUpdated?.Invoke(this, new Storage.EvtArgs.ActiveHistoricalStreamsUpdateEventArgs(activeHistStreams));
            }
        }

        #endregion Controll ActiveHistStream
    }
}
