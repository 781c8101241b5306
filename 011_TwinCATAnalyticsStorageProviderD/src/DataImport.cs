/*
 * Imports recorded data by reading a symbol description from the first .tas file in the source
 * folder and building device and stream descriptors from the settings. It then hands the whole
 * folder to a new storage item in the target store. Start connects to the store on a background
 * task and awaits AddAlyFileToStore, and both raise status, progress, message and error events on
 * worker threads. Progress goes 0, 10, then 10 plus 90 percent of the storage item's own progress,
 * and ends at 100. An error event or an Error status sets ExitCode to 1, and Start cancels the
 * shared token source when it finishes, whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.DataImport
{
    /// <summary>
    /// DataImport function
    /// </summary>
    public class DataImport
    {
        /// <summary>
        /// Initialize with settings path
        /// </summary>
        /// <param name="settingsPath"></param>
        public DataImport(string settingsPath)
            : this(new DataImportSettings(settingsPath))
        {
        }

        private DataImportSettings ImportSettings;
        /// <summary>
        /// Token source handed to Start; Cancel signals it, and both the running import and the
        /// caller that owns it observe that.
        /// </summary>
        private CancellationTokenSource mainCts;
        /// <summary>
        /// Passed to the store factory for every import run by this instance.
        /// </summary>
        private StorageUpdates storageUpdates = new StorageUpdates();

        /// <summary>
        /// Initialize with settings object
        /// </summary>
        /// <param name="settings"></param>
        public DataImport(DataImportSettings settings)
        {
            ImportSettings = settings;
        }

        /// <summary>
        /// Event triggered for progress update
        /// </summary>
        public event EventHandler<DataImportProgressEventArgs> ProgressChanged;
        /// <summary>
        /// Event triggered for status update
        /// </summary>
        public event EventHandler<DataImportStatusEventArgs> StatusChanged;
        /// <summary>
        /// Event triggered on occured error
        /// </summary>
        public event EventHandler<DataImportErrorEventArgs> ErrorOccured;
        /// <summary>
        /// Event triggered on received message
        /// </summary>
        public event EventHandler<DataImportMessageEventArgs> MessageReceived;



        /// <summary>
        /// Start the import process
        /// </summary>
        /// <param name="cts"></param>
        /// <returns></returns>
        public Task Start(CancellationTokenSource cts)
        {
            // Stored before the worker starts so a Cancel call from the caller reaches the same
            // source the import token comes from.
            mainCts = cts;

            return Task.Run(async () =>
            {
                OnStatusChanged(DataImportStatus.Initialize);
                try
                {
                    OnMessageReceived("Connect to Storage...");
                    DataStore store = DataStore.CreateStorage(
                        ImportSettings.TargetStoreType,
                        ImportSettings.TargetStore,
                        storageUpdates,
                        $"DataImport, TargetStore: {ImportSettings.TargetStore}",
                        true);

                    // The store must be connected before progress starts, so a failed connection
                    // leaves progress unreported and goes straight to the catch below.
                    store.Connect(true, "");

                    OnProgressChanged(0);

                    // DataImportType has only AnalyticsFile, so any other value would connect,
                    // report 0 and end without importing.
                    if (ImportSettings.SourceDataType == DataImportType.AnalyticsFile)
                    {
                        await AddAlyFileToStore(store, cts.Token);
                    }
                }
                catch (Exception ex)
                {
                    // Code 255 marks failures while connecting or before the import runs.
                    // AddAlyFileToStore reports its own failures with code 1; both set ExitCode to
                    // 1.
                    OnErrorOccured(255, ex.Message);
                    OnStatusChanged(DataImportStatus.Error);
                }
                finally
                {
                    // Cancels the token source without raising a Cancel status, so a successful
                    // run still ends with the source cancelled and no extra status event.
                    Cancel(false);
                }
            });
        }

        private Task AddAlyFileToStore(DataStore store, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                IDataStorageItem storageItem = null;
                OnMessageReceived("Start data import from Analytics File...");
                try
                {
                    OnStatusChanged(DataImportStatus.Converting);

                    //Get the first file in the data folder
                    var directory = new DirectoryInfo(ImportSettings.SourceDataPath);
                    // Only one .tas file is used, and the order EnumerateFiles returns files in is
                    // set by the file system, so a folder with several may pick any of them.
                    FileInfo info = directory.EnumerateFiles("*.tas").FirstOrDefault();

                    if (info != null)
                    {
                        // Reads the whole symbol file into memory; its layout feeds the stream
                        // descriptor and the stream is also handed to the storage item.
                        TcIoTSymbolStream streamFormat = new TcIoTSymbolStream(File.ReadAllBytes(info.FullName));

                        var deviceDesc = new TcIoTDevice_Desc()
                        {
                            SystemIDAlias = ImportSettings.SystemIDAlias,
                            Location = ImportSettings.Location
                        };

                        var streamDesc = new TcIoTStream_Desc()
                        {
                            Source = ImportSettings.Source,
                            SystemID = ImportSettings.SystemID,
                            Layout = streamFormat.CreateLayout(true),
                            CycleTime = ImportSettings.CycleTime,
                            DataSize = ImportSettings.DataSize
                        };

                        OnStatusChanged(DataImportStatus.Storing);

                        storageItem = store.InitializeNewStorageItem(
                                    ImportSettings.Topic,
                                    ImportSettings.RecordingAlias,
                                    ImportSettings.RecordName,
                                    deviceDesc,
                                    streamDesc,
                                    streamFormat,
                                    $"DataImport:{ImportSettings.SourceDataPath}");
                        // A null item reports an error but does not stop the method. The insert
                        // below is skipped and the method still raises progress 100 and Done,
                        // while ExitCode stays 1.
                        if (storageItem == null)
                        {
                            OnErrorOccured(0x01, "Failed to initialize storage item");
                        }
                        OnProgressChanged(10);

                        if (storageItem != null)
                        {
                            var progress = new SyncProgress<(int progress, string msg)>(info =>
                            {
                                // Maps the item's 0 to 100 onto 10 to 100, for example 50 gives 10
                                // + (int)(0.9 * 50) = 55 and 100 gives 100.
                                OnProgressChanged(10 + (int)(0.9 * info.progress));
                                OnMessageReceived(info.msg);
                            });

                            await storageItem.InsertAlyFileData(ImportSettings.SourceDataPath, ImportSettings.CopySourceData, ct, progress);
                        }

                        OnProgressChanged(100);

                        OnStatusChanged(DataImportStatus.Done, "Done");
                    }
                    else
                    {
                        // Caught by the general handler below, so a folder without a .tas file
                        // ends with error code 1 and Error status.
                        throw new Exception("No symbol info found");
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation reports Cancel without touching ExitCode. TaskCanceledException
                    // derives from OperationCanceledException, so both catches behave the same.
                    OnStatusChanged(DataImportStatus.Cancel);
                }
                catch (OperationCanceledException)
                {
                    OnStatusChanged(DataImportStatus.Cancel);
                }
                catch (Exception ex)
                {
                    OnErrorOccured(0x01, ex.Message);
                    OnStatusChanged(DataImportStatus.Error);
                }
                finally
                {
                    // Raised on every path, including error and cancel, so listeners always see
                    // 100. The item is closed only if it was created.
                    OnProgressChanged(100);
                    storageItem?.Close();
                }
            });
        }

        /// <summary>
        /// Provides the exit code
        /// </summary>
        public int ExitCode { get; private set; }

        #region OnEvents

        /// <summary>
        /// Called from the internal recording loop to update progress information
        /// </summary>
        protected void OnProgressChanged(int progress)
        {
            ProgressChanged?.Invoke(this, new DataImportProgressEventArgs(progress));
        }

        /// <summary>
        /// Called by the internal logic on every status change
        /// </summary>
        protected void OnStatusChanged(DataImportStatus status, string text = "")
        {
            StatusChanged?.Invoke(this, new DataImportStatusEventArgs(status, text));
            // ExitCode is only ever set to 1 and never reset, so one error keeps it at 1 for the
            // rest of this instance's life.
            if (status == DataImportStatus.Error)
            {
                ExitCode = 0x01;
            }
        }

        /// <summary>
        /// Called by the internal logic on every error code
        /// </summary>
        protected void OnErrorOccured(int errCode, string errMsg)
        {
            ErrorOccured?.Invoke(this, new DataImportErrorEventArgs(errCode, errMsg));
            ExitCode = 0x01;
        }

        /// <summary>
        /// Called by the internal logic on every message
        /// </summary>
        protected void OnMessageReceived(string msg)
        {
            MessageReceived?.Invoke(this, new DataImportMessageEventArgs(msg));
        }
        #endregion

        /// <summary>
        /// Cancel the import process.
        /// </summary>
        /// <param name="withStatus"></param>
        public void Cancel(bool withStatus = true)
        {
            mainCts.Cancel();
            // Start passes false so its final cancel stays silent; a caller cancelling passes the
            // default and gets the Cancel status with text.
            if (withStatus)
            {
                OnStatusChanged(DataImportStatus.Cancel, "Cancel triggered.");
            }
        }
    }

    /// <summary>
    /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// the captured synchronization context. Progress and message events therefore fire in order,
    /// on the import's own thread.
    /// </summary>
    internal class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public SyncProgress(Action<T> handler)
        {
            _handler = handler;
        }

        public void Report(T value)
        {
            _handler.Invoke(value);
        }
    }
}
