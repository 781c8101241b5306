/*
 * Keeps running totals for a file store on disk: folder count, file count and size in megabytes.
 * StartWatch queues a background loop that rescans the directory tree whenever StoreChange has
 * signalled a change, then waits five seconds. StopWatch cancels that loop. The properties are set
 * only after a full scan, so readers see the previous totals until then.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.AlyFile
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Analytics.StorageProvider.Logger;
    using TwinCAT.Analytics.StorageProvider.Storage.AlyFile;

    internal class AlyFileStoreWatcher
    {
        private CancellationTokenSource? cancellation;

        /// <summary>
        /// Starts at 1 so the first pass scans once before any change is reported.
        /// </summary>
        long storeChanges = 1;

        public AlyFileStoreWatcher(string storePath)
        {
            StorePath = storePath;
        }

        public string StorePath { get; }

        public long FolderCount { get; private set; }
        public long FileCount { get; private set; }
        public double FullSize { get; private set; }

        public void StartWatch()
        {
            cancellation = new CancellationTokenSource();
            // Path and token travel as an object array, unpacked in this order by
            // GenerateMetaData.
            ThreadPool.QueueUserWorkItem(GenerateMetaData, new object[] { StorePath, cancellation.Token });
        }

        public void StopWatch()
        {
            cancellation.Cancel();
        }

        public void StoreChange()
        {
            storeChanges++;
        }


        private async void GenerateMetaData(object obj)
        {
            string folderPath = (string)((object[])obj)[0];
            CancellationToken token = (CancellationToken)((object[])obj)[1];

            DirectoryInfo dirInfo = new DirectoryInfo(folderPath);

            long changes = 0;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (storeChanges > 0)
                        {
                            // Only this snapshot is subtracted after the delay, so changes
                            // reported during the scan or wait keep the counter above zero and
                            // trigger another scan.
                            changes = storeChanges;

                            dirInfo.Refresh();

                            long folderCnt = 0;
                            long fileCnt = 0;
                            double storeSize = 0;

                            Browse_Meta(dirInfo, token, ref folderCnt, ref fileCnt, ref storeSize);

                            FolderCount = folderCnt;
                            FileCount = fileCnt;
                            FullSize = storeSize;

                        }
                    }
                    catch (Exception e)
                    {
                        // A failed scan is logged and the loop carries on with the next cycle.
                        ASP_Logging.LogStorageError($"TwinCAT Analytics StorageProvider Stores: StoreWatcher Exception: {e.Message}", e.StackTrace, "");
                    }

                    // Cancellation makes this throw TaskCanceledException, which the outer catch
                    // swallows to end the loop.
                    await Task.Delay(5000, token);

                    storeChanges -= changes;
                    changes = 0;

                    if (storeChanges < 0)
                        storeChanges = 0;

                }

            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageWarning($"Error generating Metadata: {e}", "");
            }

        }

        /// <summary>
        /// Walks subfolders depth-first and counts each one. Files are counted and sized only in
        /// folders holding at least one .tas file.
        /// </summary>
        private void Browse_Meta(DirectoryInfo dirInfo, CancellationToken token, ref long folderCnt, ref long fileCnt, ref double storeSize)
        {
            foreach (var folder in dirInfo.GetDirectories())
            {
                folderCnt++;
                Browse_Meta(folder, token, ref folderCnt, ref fileCnt, ref storeSize);

                if (token.IsCancellationRequested)
                    return;
            }

            FileInfo? tasFileInfo = dirInfo.EnumerateFiles("*.tas").FirstOrDefault();

            if (tasFileInfo == null)
                return;

            dirInfo.Refresh();

            foreach (var fInfo in dirInfo.EnumerateFiles())
            {
                fileCnt++;
                // Bytes become megabytes here, so a 3,145,728-byte file adds 3.0.
                storeSize += (fInfo.Length / 1048576.0);
            }
        }

    }
}
