/*
 * Keeps the server informed of which historical-data stream processes are active in this storage
 * slave. Start subscribes to the slave communication client and to the process dictionary, and
 * Stop removes those subscriptions. Each dictionary update triggers a resend. A status update
 * rebuilds the message from the last successfully sent list, and any other update takes a fresh
 * snapshot of the dictionary first. Each process is turned into a HistoricalStream description and
 * the whole list is sent at once. A closed connection is passed on to listeners as a non-fatal
 * provider error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider
{
    class ProvideActiveHistStreams : IProviderService
    {
        //variables
        private SlaveComm_Client InternalComm { get; }
        /// <summary>
        /// Shared dictionary of stream processes; its Items are snapshotted on each full send and
        /// its ListUpdateReceived event drives resends.
        /// </summary>
        public GetHistDataProcessDictionary ActiveHistStreamList { get; }

        private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        private CancellationToken cancelToken;

        /// <summary>
        /// Snapshot from the last send that returned success; stays null until the first one
        /// succeeds.
        /// </summary>
        private List<GetHistoricalDataProcess> LastHistoricalProcessList;


        public event EventHandler<SlaveProviderErrorEventArgs> ProviderError;

        public ProvideActiveHistStreams(SlaveComm_Client internalComm, GetHistDataProcessDictionary activeHistStreamProcesses)
        {
            InternalComm = internalComm;
            this.ActiveHistStreamList = activeHistStreamProcesses;
        }


        /// <summary>
        /// Must run before updates are forwarded, because no handlers are attached until then.
        /// </summary>
        public void Start()
        {
            InternalComm.ConnectionEstablished += Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed += Communication_ConnectionClosed;
            ActiveHistStreamList.ListUpdateReceived += HistoricalStreamUpdate;
            cancelToken = cancelTokenSource.Token;
        }

        /// <summary>
        /// Unsubscribes the same handlers Start attached, so later updates or connection events no
        /// longer reach this instance.
        /// </summary>
        public void Stop()
        {
            InternalComm.ConnectionEstablished -= Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed -= Communication_ConnectionClosed;
            ActiveHistStreamList.ListUpdateReceived -= HistoricalStreamUpdate;
            cancelTokenSource.Cancel();
        }


        /// <summary>
        /// Resends a full fresh snapshot and ignores the success flag.
        /// </summary>
        public void Reload()
        {
            this.SendNewHistoricalStreamList();
        }

        /// <summary>
        /// Check for new historical streams and sends the new List to the Server
        /// </summary>
        public bool SendNewHistoricalStreamList()
        {
            // Exceptions are logged with the storage GUID and turned into a false return, so event
            // handlers calling this never throw.
            try
            {
                //check for new historical Streams
                var historicalProcessList = ActiveHistStreamList.Items.ToList();

                // The snapshot is remembered only after a successful send, so status-only updates
                // reuse the last list the server accepted.
                if (SendHistoricalStreamList(historicalProcessList))
                {
                    LastHistoricalProcessList = historicalProcessList;
                    return true;
                }
                else
                {
                    ASP_Logging.LogStorageError("Storage " + InternalComm.StorageGuid.ToString() + ": ProviderActiveHistStreams: Could not send historical Stream List", "");
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Storage " + InternalComm.StorageGuid.ToString() + ": ProviderActiveHistStreams: " + ex.Message, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// sends the new list of active historical streams to the server
        /// </summary>
        /// <param name="historicalProcessList"></param>
        private bool SendHistoricalStreamList(List<GetHistoricalDataProcess> historicalProcessList)
        {
            try
            {
                var histStreamInfoListToSend = new List<HistoricalStream>();

                foreach (var historicalProcess in historicalProcessList)
                {

                    // Copies identity, topic, status, recording and record IDs, progress
                    // percentage, size limits and send duration of each process into one transport
                    // object.
                    histStreamInfoListToSend.Add(new HistoricalStream(historicalProcess.GlobalHistoricalStreamGuid, historicalProcess.StatisticInfo.Topic, historicalProcess.Status,
                                                                    historicalProcess.RecordingID, historicalProcess.RecordID, historicalProcess.StorageGuid, 
                                                                    historicalProcess.StreamPercentage, historicalProcess.MaxStreamSampleCount, 
                                                                    historicalProcess.MaxStreamDataLengthKB, historicalProcess.SendDuration));

                }

                var result = InternalComm.SendActiveHistoricalStreamDescription(histStreamInfoListToSend);
                // A result of 0 means success; any other code is logged as a server error and the
                // method returns false.
                if (result == 0)
                {
                    return true;
                }
                else
                {
                    ASP_Logging.LogServerError("Send active historical stream description. Error Code: " + result.ToString());
                }
            }
            catch (Exception ex)
            {
                // With a null list, as on a status update before any successful send, the loop
                // throws; the exception is logged here and nothing is sent.
                ASP_Logging.LogStorageError("Error sending historicalStremList:" + ex.Message + " ; " + ex.StackTrace);
            }
            return false;
        }



        #region EventReceiver

        public void HistoricalStreamUpdate(object sender, GetHistDataProcessDictionary.HistStreamItemUpdateEventArgs e)
        {
            // Status changes do not alter which streams exist, so the cached list is rebuilt and
            // sent without reading the dictionary again.
            if (e.Type == GetHistDataProcessDictionary.HistStreamUpdateType.statusUpdate)
            {
                SendHistoricalStreamList(LastHistoricalProcessList);
            }
            else
            {
                // Added or removed streams need a new snapshot, which replaces the cache if the
                // send succeeds.
                this.SendNewHistoricalStreamList();
            }
        }

        #endregion

        #region COMM EVENTS


        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("TwinCAT Analytics StorageProvider: Provide Active Historical Streams => Connection Established");
        }


        private void Communication_ConnectionClosed(object sender, EventArgs e)
        {
            // Reported as non-fatal, so listeners may keep the provider running after a
            // disconnect.
            OnProviderError("CommunicationClosed", false);
        }


        #endregion

        #region EVENT HANDLER

        private void OnProviderError(string msg, bool fatal)
        {
            // Tags the error with this provider's name so listeners can tell which provider
            // failed.
            this.ProviderError?.Invoke(this, new SlaveProviderErrorEventArgs("ProvideActiveHistStreams", msg, fatal));
        }

        #endregion
    }
}
