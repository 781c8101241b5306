/*
 * Publishes runtime statistics of the provider every 10 seconds through its own statistic client.
 * The statistics are the given process's thread count and private memory, the number of stored
 * streams, the statistic info of each recording and each historical data process, and storage
 * details. A fresh description is sent only when the client's Statistic is null, when its string
 * form differs, or when Reload or a new connection has set SendRefresh. A failed send makes the
 * client reconnect, and SendRefresh is cleared whether or not the send worked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Server;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Statistic;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.Services
{
	internal class ProvideStatisticsService : IProviderService
	{
        CancellationToken cancelToken;
        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        Task RunTask;

        /// <summary>
        /// The recorder list and the historical-data dictionary are only read here, through their
        /// Items, once per pass.
        /// </summary>
        internal ProvideStatisticsService(TcIoTAlySPInstanceServer instanceServer, IDataStorage storage, RecordDataProcessList recorderList, GetHistDataProcessDictionary histDataDict, System.Diagnostics.Process currentProcess)
        {
            InstanceServer = instanceServer;
            Storage = storage;
            RecorderList = recorderList;
            HistoricalDataDict = histDataDict;
            CurrentProcess = currentProcess;
        }

        TcIoTAlySPInstanceServer InstanceServer { get; }
        IDataStorage Storage { get; }
        RecordDataProcessList RecorderList { get; }
        GetHistDataProcessDictionary HistoricalDataDict { get; }
        System.Diagnostics.Process CurrentProcess { get; }
        bool SendRefresh = false;

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            cancelToken = cancelTokenSource.Token;
            ASP_Logging.LogServerInfo("Start to provide statistic");
            RunTask = Task.Run(Run, cancelToken);
        }

        public void Stop()
        {
            if (InstanceServer?.Communication != null)
            {
                InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            }
            cancelTokenSource.Cancel();
            RunTask.Wait(12000);
            ASP_Logging.LogServerInfo("Provide statistic stopped.");
        }

        public void Reload()
        {
            SendRefresh = true;
        }

        private void Run()
        {
            // The client is created inside Run, so it exists once per Start and lives on the
            // background task, with a 10 s timeout.
            TcIoTAlySPStatisticClient instanceClient = new TcIoTAlySPStatisticClient()
            {
                Timeout = TimeSpan.FromSeconds(10),
                MainTopic = InstanceServer.MainTopic,
                ProviderGuid = InstanceServer.ProviderGuid
            };
            instanceClient.Init(InstanceServer.Communication);

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    TcIoTAlySPStatistic_Desc desc = new TcIoTAlySPStatistic_Desc();
                    // Process caches its values after the first read, so without Refresh the
                    // thread count and memory would keep their first values.
                    CurrentProcess.Refresh();
                    string name = CurrentProcess.ProcessName;
                    desc.Provider = new ProviderStatisticInfo();
                    desc.Provider.Threads = CurrentProcess.Threads.Count;
                    try
                    {
                        // For example, 52,428,800 bytes divided by 1,048,576 gives 50.000 MB. If
                        // reading the size fails, Memory_MB keeps its default and the rest is
                        // still sent.
                        desc.Provider.Memory_MB = Math.Round((CurrentProcess.PrivateMemorySize64 / 1048576.0), 3);
                    }
                    catch
                    {
                    }
                    // This runs a full LIST browse of the storage on every pass, only to count the
                    // results.
                    desc.Provider.StoredStreams = Storage.Browse(BrowseMode.LIST).Count();
                    desc.Recordings.Clear();
                    foreach (var item in RecorderList.Items)
                    {
                        desc.Recordings.Add(item.StatisticInfo);
                    }
                    desc.HistoricalStreams.Clear();
                    foreach (var item in HistoricalDataDict.Items)
                    {
                        desc.HistoricalStreams.Add(item.StatisticInfo);
                    }

                    StorageStatisticInfo stoStatistic = new StorageStatisticInfo();
                    // A StorageType whose text is X gives the type string "X Storage".
                    stoStatistic.Type = $"{Storage.StorageType.ToString()} Storage";
                    // Only the AnalyticsFile2 storage adds path, size, folder and file details.
                    // Any other storage sends its type alone.
                    if (Storage is DataStorage_AnalyticsFile2 s)
                    {
                        stoStatistic.Info = new Dictionary<string, string>();
                        stoStatistic.Info.Add("path", s.FolderPath);
                        // Three decimals, with any comma replaced by a dot, so 12.3456 becomes
                        // 12.346 even under a culture that writes the decimal separator as a
                        // comma.
                        stoStatistic.Info.Add("size_mb", s.Store_Size.ToString("0.000").Replace(",", "."));
                        stoStatistic.Info.Add("folder", s.FolderCount.ToString());
                        stoStatistic.Info.Add("files", s.FileCount.ToString());
                    }
                    desc.Storage = stoStatistic;

                    // The comparison uses the client's Statistic property. When it is null, a send
                    // is forced.
                    if ((instanceClient.Statistic == null)
                    || (instanceClient.Statistic.ToString() != desc.ToString()) 
                    || (SendRefresh))
                    {
                        if (instanceClient.SendStatistic(desc) != 0)
                        {
                            instanceClient.Reconnect();
                        }
                        // The flag is cleared even when the send failed, so a forced refresh is
                        // attempted only once.
                        SendRefresh = false;
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("ProvideStatistic: " + ex.Message, ex.StackTrace);
                }
                // The 10 s sleep fits inside the 12 s that Stop waits for the task.
                Thread.Sleep(10000);
            }
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"TwinCAT Analytics StorageProvider: Provide Statistic => Connection Established");
            SendRefresh = true;
        }
    }
}
