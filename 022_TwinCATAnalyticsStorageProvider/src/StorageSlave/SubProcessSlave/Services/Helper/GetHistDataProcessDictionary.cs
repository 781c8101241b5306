namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper {
    using System;
    using System.Threading.Tasks;
    using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;
    using TwinCAT.Analytics.StorageProvider.Logger;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a dictionary containing historical data processes.<br/>
    /// 
    /// This class provides functionality to manage and interact with historical data processes.<br/>
    /// 
    /// It allows checking for the existence of a process, retrieving a process by its unique identifier (result topic), and canceling a process.<br/>
    /// 
    /// Each process is identified by a unique result topic.<br/>
    /// 
    /// The dictionary provides methods to check if a process with a given unique identifier exists.<br/>
    /// 
    /// If a process with the specified unique identifier exists, its associated historical data reader can be retrieved and canceled.<br/>
    /// 
    /// If no process with the specified unique identifier exists, appropriate warning messages indicating the scenario are logged.
    /// </summary>
    /// <remarks>
    /// <para>
    /// It implements methods for continuing a process with a given result topic.<br/>
    /// 
    /// It implements methods for stopping a process with a given result topic.<br/>
    /// 
    /// This method checks for the existence of a process with the specified unique identifier.<br/>
    /// 
    /// If such a process exists, its associated historical data reader is stopped.<br/>
    /// 
    /// If no process exists with the specified unique identifier, appropriate warning messages are logged.
    /// </para>
    /// <para>
    /// It implements methods for restarting a process with a given result topic.<br/>
    /// 
    /// This method checks for the existence of a process with the specified unique identifier.<br/>
    /// 
    /// If such a process exists, its associated historical data reader is updated with the provided parameters.<br/>
    /// 
    /// If no process exists with the specified unique identifier, appropriate warning messages are logged.<br/>
    /// 
    /// The <b>SendDuration_ms</b> property is set to a value greater than 10 milliseconds.<br/>
    /// 
    /// <b>MaxStreamSampleCountTo</b> and <b>MaxStreamDataLengthKB</b> are updated to the specified values.
    /// </para>
    /// </remarks>
    class GetHistDataProcessDictionary {
        /// <summary>
        /// Represents the arguments for the HistStreamItemUpdate event.<br/>
        /// 
        /// This class is used to pass information about an update to a historical data stream item.<br/>
        /// 
        /// It contains a property to indicate the type of update that has occurred.<br/>
        /// 
        /// The type of update is represented by the HistStreamUpdateType enumeration.<br/>
        /// 
        /// It is used to create an instance of HistStreamItemUpdateEventArgs with a specified update type.
        /// </summary>
        public class HistStreamItemUpdateEventArgs : EventArgs {
            public HistStreamUpdateType Type;

            public HistStreamItemUpdateEventArgs(HistStreamUpdateType type) {
                this.Type = type;
            }

        }
        /// <summary>
        /// Represents the update status of a historical data stream.<br/>
        /// 
        /// This enumeration is used to indicate the type of update that has occurred or the status of a historical stream.
        /// </summary>

        public enum HistStreamUpdateType { added, removed, statusUpdate }
        /// <summary>
        /// Represents a collection of historical data processes.<br/>
        /// 
        /// This event is raised when a new historical data process is added.<br/>
        /// 
        /// It indicates that a new historical data process has been created or initiated.<br/>
        /// 
        /// When this event is raised, it provides information about the added process to the subscribers.<br/>
        /// 
        /// Subscribers can respond to this event by performing actions such as updating user interfaces or initiating data processing tasks.
        /// </summary>
        public event EventHandler<HistStreamItemUpdateEventArgs> ListUpdateReceived;

        /// <summary>
        /// One lock guards every read and write of the dictionary below, so the key check and the
        /// following access never see a different entry in between.
        /// </summary>
        private object objGetHistoricalDataReaderDictLock = new object();
        /// <summary>
        /// Keyed by result topic, so at most one process can exist per topic at a time.
        /// </summary>
        private Dictionary<string, GetHistoricalDataProcess> HistoricalDataDict = new Dictionary<string, GetHistoricalDataProcess>();
        /// <summary>
        /// Gets an enumerable collection of historical data processes from the dictionary.<br/>
        /// 
        /// This method is used to retrieve a collection of historical data processes stored in the dictionary.<br/>
        /// It allows access to the values stored in the dictionary.<br/>
        /// The returned collection can be iterated to perform operations on each historical data process.
        /// </summary>
        /// 
        public IEnumerable<GetHistoricalDataProcess> Items {
            // A copy of the value collection is taken under the lock, so enumerating it while
            // another thread adds or removes a process is safe.
            get {
                lock (objGetHistoricalDataReaderDictLock) {
                    return HistoricalDataDict.Values.ToList();
                }
            }
        }
        /// <summary>
        /// Determines whether a historical data process with the specified unique identifier 
        /// exists in the dictionary.
        /// </summary>
        /// <param name="key">The unique identifier of the historical data process.</param>
        /// <returns><c>true</c> if a historical data process with the specified unique identifier exists; otherwise, <c>false</c>.</returns>
        public bool Exist(string key) {
            lock (objGetHistoricalDataReaderDictLock) {
                return HistoricalDataDict.ContainsKey(key);
            }
        }
        /// <summary>
        /// Creates a new historical data process based on the given parameters.
        /// </summary>
        /// <param name="historicalStreamGuid">The unique identifier of the historical data stream.</param>
        /// <param name="storage">The data store used for retrieving historical data.</param>
        /// <param name="input">The input parameters for the historical data stream.</param>
        /// <param name="communication">The communication interface for sending historical data.</param>
        /// <param name="recordProcesses">The list of record data processes.</param>
        /// <returns>The newly created <see cref="GetHistoricalDataProcess"/> instance.</returns>
        public GetHistoricalDataProcess Create(Guid historicalStreamGuid, Storage.IDataStore storage, InternalCommunication.Helper.CommandInputs.GetHistoricalStreamInput input, IoT.Definition.ITcIoTCommunication communication, RecordDataProcessList recordProcesses) {
            // The process is built and subscribed before it is added, so no status update is lost
            // between insertion and subscription.
            GetHistoricalDataProcess proc = new GetHistoricalDataProcess(historicalStreamGuid, input.ResultTopic, storage, input, communication, recordProcesses);
            proc.StatusUpdate += ItemStatusupdated;

            lock (objGetHistoricalDataReaderDictLock) {
                // Dictionary.Add throws when the result topic is already present, so a second
                // stream on a topic that is still running fails here and the new process is never
                // stored.
                HistoricalDataDict.Add(input.ResultTopic, proc);
                // Listeners are invoked while the lock is held, so a handler that calls back into
                // this class on another thread and waits for it would deadlock.
                ListUpdateReceived?.Invoke(this, new HistStreamItemUpdateEventArgs(HistStreamUpdateType.added));
            }


            return proc;
        }

        /// <summary>
        /// Removes a historical data process from the dictionary based on the specified key.<br/>
        /// 
        /// This method removes a historical data process from the dictionary based on the specified key.<br/>
        /// 
        /// It unsubscribes from the 'StatusUpdate' event of the process, removes the process from the dictionary, <br/>
        /// and raises the 'ListUpdateReceived' event to notify the subscribers about the removed historical data stream.<br/>
        /// 
        /// If the specified key is not found in the dictionary, a warning is logged.
        /// </summary>
        /// <param name="key">The key of the historical data process to remove.</param>
        public void Remove(string key) {
            lock (objGetHistoricalDataReaderDictLock) {
                // A null key is checked explicitly because ContainsKey throws on null; the other
                // key methods have no such check and throw for a null key.
                if (key != null && HistoricalDataDict.ContainsKey(key)) {
                    // The handler is detached before removal so a removed process can no longer
                    // raise list updates through this dictionary.
                    HistoricalDataDict[key].StatusUpdate -= ItemStatusupdated;
                    HistoricalDataDict.Remove(key);

                    ListUpdateReceived?.Invoke(this, new HistStreamItemUpdateEventArgs(HistStreamUpdateType.removed));
                } else {
                    ASP_Logging.LogStorageWarning("Cant Remove historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }
        /// <summary>
        /// Cancels the process associated with the specified key. <see cref="GetHistoricalDataProcess"/><br/>
        /// 
        /// This method cancels the process identified by the specified key, which is associated with historical data retrieval operations.<br/>
        /// 
        /// If a process with the specified key exists, it cancels its associated historical data reader.<br/>
        /// 
        /// If no process exists with the specified key, it logs appropriate warning messages.
        /// </summary>
        /// <param name="key">The key of the process to be canceled.</param>
        public void Cancel(string key) {
            lock (objGetHistoricalDataReaderDictLock) {
                if (HistoricalDataDict.ContainsKey(key)) {
                    // A process may have no reader, and then the call is silently ignored and no
                    // warning is logged.
                    if (HistoricalDataDict[key].Reader != null) {
                        HistoricalDataDict[key].Reader.Cancel();
                    }
                } else {
                    ASP_Logging.LogStorageWarning("Cant Cancel historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }
        /// <summary>
        /// Cancels all historical data processes associated with the current instance.<br/>
        /// 
        /// This method cancels all historical data processes associated with the current instance by iterating through the dictionary of
        /// processes and calling their respective <c>Cancel</c> methods.<br/>
        /// 
        /// </summary>
        public Task CancelAll() {
            return Task.Run(async () => {
                // Cancellation only signals the readers; the entries stay in the dictionary until
                // each process calls Remove.
                lock (objGetHistoricalDataReaderDictLock) {
                    foreach (var process in HistoricalDataDict.Values) {
                        if (process.Reader != null) {
                            process.Reader.Cancel();
                        }
                    }
                }

                // Polls every 500 ms until all processes have removed themselves; if one never
                // calls Remove, the returned task never completes. The check runs without the
                // lock.
                while (HistoricalDataDict.Any()) {
                    await Task.Delay(500);
                }
            });
        }
        /// <summary>
        /// Pauses the process associated with the specified key. <see cref="GetHistoricalDataProcess"/><br/>
        /// 
        /// If no process exists with the specified key, a warning message is logged.
        /// </summary>
        /// <param name="key">The key of the process to pause.</param>
        public void Pause(string key) {
            lock (objGetHistoricalDataReaderDictLock) {
                if (HistoricalDataDict.ContainsKey(key)) {
                    if (HistoricalDataDict[key].Reader != null) {
                        HistoricalDataDict[key].Reader.Pause();
                    }
                } else {
                    ASP_Logging.LogStorageWarning("Cant Pause historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }
        /// <summary>
        /// Continues the process with the specified key. <see cref="GetHistoricalDataProcess"/><br/>
        /// 
        /// If the key exists, it calls the <c>Continue</c> method of the <c>HistoricalDataReader</c> associated with that key.<br/>
        /// If the key does not exist, it logs a warning message.
        /// </summary>
        /// <param name="key">The key of the process to continue.</param>
        public void Continue(string key) {
            lock (objGetHistoricalDataReaderDictLock) {
                if (HistoricalDataDict.ContainsKey(key)) {
                    if (HistoricalDataDict[key].Reader != null) {
                        HistoricalDataDict[key].Reader.Continue();
                    }
                } else {
                    ASP_Logging.LogStorageWarning("Cant Continue historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }

        /// <summary>
        /// Stops the process with the given key. <see cref="GetHistoricalDataProcess"/>
        /// If the key is found in the dictionary and the associated reader is not null, the reader's Cancel method is called.
        /// If the key is not found, a warning message is logged.
        /// </summary>
        /// <param name="key">The key of the process to stop.</param>
        public void Stop(string key) {
            lock (objGetHistoricalDataReaderDictLock) {
                if (HistoricalDataDict.ContainsKey(key)) {
                    if (HistoricalDataDict[key].Reader != null) {
                        // Stop behaves the same as Cancel, since both cancel the reader.
                        HistoricalDataDict[key].Reader.Cancel();
                    }
                } else {
                    ASP_Logging.LogStorageWarning("Cant Stop historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }
        /// <summary>
        /// Restarts the historical data stream with a new restart timestamp and user sample time.
        /// <see cref="GetHistoricalDataProcess"/>
        /// </summary>
        /// <param name="key">The key of the historical data stream.</param>
        /// <param name="restartTimestamp">The timestamp to restart the data stream from.</param>
        /// <param name="userSampleTime">The user-defined sample time for the restarted data stream.</param>
        public void Restart(string key, long restartTimestamp, long userSampleTime) {
            lock (objGetHistoricalDataReaderDictLock) {
                if (HistoricalDataDict.ContainsKey(key)) {
                    if (HistoricalDataDict[key].Reader != null) {
                        HistoricalDataDict[key].Reader.Restart(restartTimestamp, userSampleTime);
                    }
                } else {
                    ASP_Logging.LogStorageWarning("Cant restart historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }
        /// <summary>
        /// Updates the specific properties of a HistoricalDataReader object with the given key.
        /// <see cref="GetHistoricalDataProcess"/>
        /// </summary>
        /// <param name="key">The key used to retrieve the HistoricalDataReader object from the dictionary.</param>
        /// <param name="maxSampleCount">The maximum number of samples to retrieve in a single stream.</param>
        /// <param name="maxPackageSize_kb">The maximum size of a data package in kilobytes.</param>
        /// <param name="sendDuration_ms">The duration in milliseconds to wait between sends.</param>
        /// <remarks>
        /// If the 'sendDuration_ms' parameter is greater than 10, the 'SendDuration_ms' property of the HistoricalDataReader object will be set to its value.
        /// Otherwise, it will be set to 10.
        /// </remarks>
        public void Update(string key, int maxSampleCount, int maxPackageSize_kb, int sendDuration_ms) {
            lock (objGetHistoricalDataReaderDictLock) {
                if (HistoricalDataDict.ContainsKey(key)) {
                    if (HistoricalDataDict[key].Reader != null) {
                        HistoricalDataDict[key].Reader.MaxStreamSampleCountTo = maxSampleCount;
                        HistoricalDataDict[key].Reader.MaxStreamDataLengthKB = maxPackageSize_kb;

                        // Send intervals are clamped to at least 10 ms: 25 stays 25, while 5, 0 or
                        // negative values become 10. Sample count and package size are passed
                        // through without any range check.
                        if (sendDuration_ms > 10) {
                            HistoricalDataDict[key].Reader.SendDuration_ms = sendDuration_ms;
                        } else {
                            HistoricalDataDict[key].Reader.SendDuration_ms = 10;

                        }
                    }
                } else {
                    ASP_Logging.LogStorageWarning("Cant Update historical Stream with result Topic " + key + ", because it was not found.", "");
                }
            }
        }

        private void ItemStatusupdated(object sender, GetHistoricalDataProcess.StatusUpdateEventArgs e) {
            // Any status change of a single process is reported only as a generic statusUpdate,
            // without naming the process.
            ListUpdateReceived?.Invoke(this, new HistStreamItemUpdateEventArgs(HistStreamUpdateType.statusUpdate));
        }
    }
}
