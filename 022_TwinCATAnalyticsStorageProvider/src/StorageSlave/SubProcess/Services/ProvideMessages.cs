/*
 * Forwards the entries of a shared log collection over the internal slave communication channel.
 * Start subscribes to connection and collection events and launches a background loop that resends
 * the whole list when a refresh is pending, which is true at first and whenever Reload is called.
 * Entries added or replaced later are sent right away by the change handler. Each message carries
 * a one-based index matching the entry's position, and sends are serialized by one lock.
 */
using Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Database.MetaDatas;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcess.Services
{
    internal class ProvideMessages : IProviderService
    {
        private object lockSendMsg = new();
        private CancellationTokenSource cancelTokenSource = new();
        private CancellationToken cancelToken;
        private Task RunTask;
        /// <summary>
        /// Starts true so the first pass of Run sends every entry already in the list.
        /// </summary>
        private bool SendRefresh = true;


        public ProvideMessages(StorageSlaveCommunication_Slave_Base internalComm, ObservableCollection<InternalLog> logList)
        {
            this.InternalComm = internalComm;
            LogList = logList;
        }

        StorageSlaveCommunication_Slave_Base InternalComm { get; }

        private ObservableCollection<InternalLog> LogList { get; }

        public event EventHandler<SlaveProviderErrorEventArgs> ProviderError;

        public void Start()
        {
            // An established connection only logs a debug line, while a closed one raises
            // ProviderError as non-fatal.
            this.InternalComm.ConnectionEstablished += Communication_ConnectionEstablished;
            this.InternalComm.ConnectionClosed += Communication_ConnectionClosed;

            LogList.CollectionChanged += LogList_CollectionChanged;

            this.cancelToken = this.cancelTokenSource.Token;
            this.RunTask = Task.Run(Run, this.cancelToken);

        }

        public void Stop()
        {
            this.InternalComm.ConnectionEstablished -= Communication_ConnectionEstablished;
            this.InternalComm.ConnectionClosed -= Communication_ConnectionClosed;


            this.cancelTokenSource.Cancel();
            // Waits at most twelve seconds; the loop normally ends sooner because the pending
            // Delay observes the cancelled token.
            RunTask.Wait(12000);

            // Unsubscribed only after the wait, so collection changes are still forwarded until
            // then.
            LogList.CollectionChanged -= LogList_CollectionChanged;

        }

        public void Reload()
        {
            SendRefresh = true; 

        }

        async private Task Run()
        {
            try
            {
                while (!this.cancelToken.IsCancellationRequested)
                {
                    if (SendRefresh)
                    {
                        // Works on a snapshot so changes to the collection during sending do not
                        // disturb the loop; the entry at position 2 is sent with index 3.
                        var newLogList = LogList.ToList();
                        for (int i = 0; i < newLogList.Count; i++)
                        {
                            SendEvtMsg(i + 1, newLogList[i]);
                        }
                        SendRefresh = false;
                    }

                    // Cancellation ends this wait at once by throwing TaskCanceledException, which
                    // is caught below and ends Run quietly.
                    await Task.Delay(2000, this.cancelToken);
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // ignore     
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"ProvideMessages Exception: {ex.Message}", "");
            }
        }



        private void SendEvtMsg(int idx, InternalLog log)
        {
            try
            {
                lock (lockSendMsg)
                {
                    // When not connected the message is dropped; it is sent again only by a later
                    // full refresh.
                    if (InternalComm.Connected)
                    {
                        InternalComm.sendMessage((uint)idx, log._Severity, log.Timestamp, log.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Send failures are logged and swallowed, so neither the loop nor the change
                // handler stops on one bad send.
                ASP_Logging.LogServerError($"TwinCAT Analytics StorageProvider: { ex.Message}", ex.StackTrace);
            }

        }

        private void LogList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Remove, Move and Reset are not forwarded; the receiver learns of them only through a
            // full refresh.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                // NewStartingIndex is zero-based: two entries inserted at position 4 are sent as
                // indexes 5 and 6.
                int idx = e.NewStartingIndex + 1;
                foreach (var item in e.NewItems)
                {
                    SendEvtMsg(idx, (InternalLog)item);
                    idx++;
                }
            }
        }


        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"TwinCAT Analytics StorageProvider: Provide Messages => Connection Established", "");
        }

        private void Communication_ConnectionClosed(object sender, EventArgs e)
        {
            OnProviderError("CommunicationClosed", false);
        }
        private void OnProviderError(string msg, bool fatal)
        {
            ProviderError?.Invoke(this, new SlaveProviderErrorEventArgs("ProvideMessages", msg, fatal));
        }
    }
}
