/*
 * Keeps a running count of folders and files, and the total size in MB, for a store directory, and
 * recomputes them on a thread-pool loop only when changes are pending. StartWatch cancels any
 * earlier loop and queues a new one with the path and a fresh token. StoreChange raises a counter
 * that the loop reads and then consumes. Every pass sleeps 5 s and then subtracts the count it
 * captured before scanning, so changes signalled during a scan cause another pass. Files are
 * counted only in directories that hold a .tas file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    internal class AlyFileStoreWatcher
    {
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Starts at 1 so that the first loop pass scans without waiting for a StoreChange call.
        /// </summary>
        private long storeChanges = 1;
        public AlyFileStoreWatcher(string storePath)
        {
            this.StorePath = storePath;
        }

        #region  Properties
        public string StorePath { get; }
        public long FolderCount { get; private set; }
        public long FileCount { get; private set; }
        /// <summary>
        /// Total size in MB, where each file adds its length divided by 1048576.
        /// </summary>
        public double FullSize { get; private set; }
        #endregion
        #region WatchingThreads

        public void StartWatch()
        {
            // Cancelling the previous token makes the old loop exit after its current sleep, so
            // only one loop keeps updating the properties.
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
            cancellation = new CancellationTokenSource();
            // QueueUserWorkItem takes one state object, so the path and token are packed in an
            // array that GenerateMetaData unpacks in the same order.
            ThreadPool.QueueUserWorkItem(GenerateMetaData, new object[] { StorePath, cancellation.Token });
        }

        public void StopWatch()
        {
            // This only signals the token, and the loop ends after its current sleep.
            cancellation.Cancel();
        }

        public void StoreChange()
        {
            storeChanges++;
        }

        #endregion

        #region BulkValue

        void GenerateMetaData(object obj)
        {
            string strPath = (string)((object[])obj)[0];
            CancellationToken token = (CancellationToken)((object[])obj)[1];
            var dirInfo = new DirectoryInfo(strPath);
            // Holds the change count captured before a scan, so only that many changes are
            // consumed afterwards.
            long pendingWork = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (storeChanges > 0)
                    {
                        pendingWork = storeChanges;
                        dirInfo.Refresh();
                        long folderCnt = 0;
                        long fileCnt = 0;
                        double storeSize = 0;

                        // Totals are collected in locals and assigned after Browse_Meta returns,
                        // so the properties do not count up during the recursion.
                        Browse_Meta(dirInfo, token, ref folderCnt, ref fileCnt, ref storeSize);

                        FolderCount = folderCnt;
                        FileCount = fileCnt;
                        FullSize = storeSize;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop goes on, and the captured pendingWork
                    // is still subtracted below.
                    ASPStorage_Logging.LogDebug(
                        "TwinCAT Analytics StorageProvider Stores: StoreWatcher Exception: " + ex.Message,
                        ex.StackTrace);
                }
                Thread.Sleep(5000);
                // Example: the counter is 1 and the scan captures 1; two StoreChange calls during
                // the scan raise it to 3, and 3 - 1 = 2 leaves work for the next pass. The value
                // is clamped at 0.
                storeChanges = storeChanges - pendingWork;
                pendingWork = 0;
                if (storeChanges < 0)
                    storeChanges = 0;
            }
        }

        void Browse_Meta(DirectoryInfo dirInfo,
            CancellationToken ct, ref long folderCnt, ref long fileCnt, ref double storeSize)
        {
            // Subdirectories are recursed first and each one adds 1 to the folder count.
            // Cancellation is checked after each child.
            foreach (var di in dirInfo.GetDirectories())
            {
                folderCnt++;
                Browse_Meta(di, ct, ref folderCnt, ref fileCnt, ref storeSize);
                if (ct.IsCancellationRequested)
                    return;
            }

            // Only a folder holding a .tas file has its files counted, and then every file in it
            // is counted, not only .tas files. A 524288-byte file adds 0.5 to storeSize.
            var foundASY = dirInfo.EnumerateFiles("*.tas").FirstOrDefault();
            if (foundASY != null)
            {
                dirInfo.Refresh();
                foreach (var file in dirInfo.EnumerateFiles())
                {
                    fileCnt++;
                    storeSize = storeSize + file.Length / 1048576.0;
                }
            }

            if (ct.IsCancellationRequested)
            {
                return;
            }
        }

        #endregion
    }
}
