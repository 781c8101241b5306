/*
 * Sends the entries of a shared log collection to the instance server as numbered event messages.
 * Start hooks collection changes, so each added or replaced entry is sent at once with its 1-based
 * position as its ID. Start also runs a background loop that checks SendRefresh every 2 seconds
 * and, when it is set, resends the whole list. SendRefresh is set again by Reload and on each
 * established connection. Both paths send through one lock, and nothing is sent while the
 * communication is disconnected.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Server;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class ProvideMessagesService : IProviderService
	{
        /// <summary>
        /// Serializes SendEvtMsg calls made from the collection-change handler's thread and from
        /// the Run loop.
        /// </summary>
        readonly object lockSendMsg = new object();
        CancellationToken cancelToken;
        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        Task RunTask;

        internal ProvideMessagesService(TcIoTAlySPInstanceServer instanceServer, ObservableCollection<InternalLog> logList, bool crypted = false)
        {
            InstanceServer = instanceServer;
            LogList = logList;
            Crypted = crypted;
        }

        TcIoTAlySPInstanceServer InstanceServer { get; }
        ObservableCollection<InternalLog> LogList { get; }
        /// <summary>
        /// Starts true, so the first pass of Run sends every entry that already exists.
        /// </summary>
        bool SendRefresh = true;
        public bool Crypted { get; set; }

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            cancelToken = cancelTokenSource.Token;
            LogList.CollectionChanged += LogList_CollectionChanged;
            ASP_Logging.LogServerInfo("Start to provide messages");
            // The token given to Task.Run only stops a task that has not started yet. Once
            // running, the loop checks the token itself.
            RunTask = Task.Run(Run, cancelToken);
        }

        public void Stop()
        {
            InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            LogList.CollectionChanged -= LogList_CollectionChanged;

            cancelTokenSource.Cancel();
            // Stop waits at most 12 s. The loop checks the token about every 2 s, plus the time a
            // resend takes.
            RunTask.Wait(12000);
            ASP_Logging.LogServerInfo("Provide messages stopped.");
        }

        public void Reload()
        {
            SendRefresh = true;
        }

        private void Run()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                if (SendRefresh)
                {
                    // Cleared before the resend, so a refresh requested while it runs (e.g. by a
                    // reconnect) is kept for the next pass.
                    SendRefresh = false;
                    // ToList takes a snapshot, so entries added during the resend do not disturb
                    // the enumeration.
                    var logList = LogList.ToList();
                    for (int i = 0; i < logList.Count; i++)
                    {
                        // IDs match list positions, so the third entry gets ID 3, the same
                        // numbering the collection-change handler uses.
                        SendEvtMsg(i + 1, logList[i]);
                    }
                }
                Thread.Sleep(2000);
            }
        }

        private void SendEvtMsg(int idx, InternalLog log)
        {
            try
            {
                lock (lockSendMsg)
                {
                    using (TcIoTAlySPEvent_Msg message = new TcIoTAlySPEvent_Msg()
                    {
                        ID = (uint)idx,
                        Timestamp = log.Timestamp,
                        Message = log.Message,
                        Severity = log.Severity,
                    })
                    {
                        // While disconnected the message is dropped, not queued. The next
                        // connection sets SendRefresh, and the loop then resends everything.
                        if (InstanceServer.Communication.Connected)
                        {
                            InstanceServer.SendEventMessage(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("TwinCAT Analytics StorageProvider: " + ex.Message, ex.StackTrace);
            }
        }

        private void LogList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((e.Action == NotifyCollectionChangedAction.Add)
            || (e.Action == NotifyCollectionChangedAction.Replace))
            {
                // For example, two entries added at NewStartingIndex 4 are sent with IDs 5 and 6.
                // Remove, Move and Reset actions send nothing.
                int idx = (e.NewStartingIndex + 1);
                foreach (var item in e.NewItems)
                {
                    SendEvtMsg(idx, (InternalLog)item);
                    idx++;
                }
            }
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"TwinCAT Analytics StorageProvider: Provide Messages => Connection Established");
            SendRefresh = true;
        }
	}
}
