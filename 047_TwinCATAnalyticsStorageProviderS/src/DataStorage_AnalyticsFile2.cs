/*
 * Stores analytics records as folders under FolderPath and indexes them in a database through a
 * DBStoreManager that all instances share as static state, together with one store watcher and one
 * map of pending change notifications. Connect creates the folder and the manager. When the
 * manager asks for it, a background rescan registers existing record folders. When requested,
 * Connect also starts the watcher and a 500 ms ItemWatcher loop. Writers from
 * InitializeNewStorage, deletions by record, storage, age or size, and ResetAllStoreChanges all
 * report through StoreChange. StoreChange keeps the latest StorageInfo per storage key in
 * storageEvents, and ItemWatcher raises StoreChanges for each entry and then empties the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.DataBase;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class DataStorage_AnalyticsFile2 : IDataStorage, IDataStorage_AlyFile
    {
        /// <summary>
        /// Static, so every instance in the process sees the same watcher. The first connecting
        /// instance with a watcher creates it, and Disconnect on such an instance clears it.
        /// </summary>
        private static AlyFileStoreWatcher storeWatcher = null;
        private static DBStoreManager dbStoreMan = null;
        /// <summary>
        /// Serializes storage lookups and record creation across all instances, so each
        /// FindStorage/AddRecord sequence runs as one unit.
        /// </summary>
        private static object objInitialize_Lock = new object();
        /// <summary>
        /// Pending notifications keyed by StorageInfo.Key(true, true). A later change for the same
        /// key replaces the earlier one, so each ItemWatcher cycle reports only the latest state
        /// per storage.
        /// </summary>
        private static ConcurrentDictionary<string, StorageInfo> storageEvents =
            new ConcurrentDictionary<string, StorageInfo>();

        /// <summary>
        /// Only instances created with true start the watcher and ItemWatcher, and only they stop
        /// those and release the shared database manager in Disconnect.
        /// </summary>
        private bool WithStoreWatcher = false;
        /// <summary>
        /// Ends the ItemWatcher loop. It is created only by the instance that created the watcher.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// SystemID that the rescan assigns to record folders that have neither MetaData.xml nor a
        /// stored description.
        /// </summary>
        private Guid UnknownAlyFileSystemID = Guid.Parse("53FAE9BF-03FA-48AC-81E7-74F042EEC6C2");

        /// <summary>
        /// DataWriteLen and DataDuration are handed to every item as MaxWriteLength and
        /// MaxTimeRangePerFileInSek.
        /// </summary>
        public DataStorage_AnalyticsFile2(string folderPath, long DataWriteLen = 2048, int DataDuration = 120, bool withStoreWatcher = false)
        {
            FolderPath = folderPath;
            MaxDataWriteLength = DataWriteLen;
            MaxDataDuration = DataDuration;
            WithStoreWatcher = withStoreWatcher;
        }

        #region Properties

        /// <summary>
        /// Raised from the ItemWatcher loop thread, once per pending storage key on each cycle.
        /// </summary>
        public event EventHandler<StoreChangesEventArgs> StoreChanges;

        public string FolderPath { get; private set; }

        string ContainerPath
        {
            get { return FolderPath; }
        }

        public long MaxDataWriteLength { get; private set; }
        public int MaxDataDuration { get; private set; }

        public DataStorageTypes StorageType
        {
            get { return DataStorageTypes.AlyFile2; }
        }

        /// <summary>
        /// FolderCount, FileCount and Store_Size return 0 until a watcher exists, and otherwise
        /// return the watcher's last completed pass.
        /// </summary>
        public long FolderCount
        {
            get
            {
                if (storeWatcher != null)
                    return storeWatcher.FolderCount;
                return 0;
            }
        }

        public long FileCount
        {
            get
            {
                if (storeWatcher != null)
                    return storeWatcher.FileCount;
                return 0;
            }
        }

        public double Store_Size
        {
            get
            {
                if (storeWatcher != null)
                    return storeWatcher.FullSize;
                return 0.0;
            }
        }

        #endregion

        #region General

        /// <summary>
        /// The directory must exist before DBStoreManager opens FolderPath. When the manager
        /// reports StoreRescan, RescanStore runs as a task, so Connect returns before existing
        /// folders are registered.
        /// </summary>
        public void Connect()
        {
            if (!Directory.Exists(ContainerPath))
                Directory.CreateDirectory(ContainerPath);

            if (dbStoreMan == null)
            {
                dbStoreMan = new DBStoreManager(FolderPath, true, true);
                if (dbStoreMan.StoreRescan)
                    Task.Run(RescanStore);
            }

            // ResetAllStoreChanges queues a Loaded entry for every storage, and the ItemWatcher
            // started next delivers them as the first notifications.
            if (storeWatcher == null && WithStoreWatcher)
            {
                storeWatcher = new AlyFileStoreWatcher(ContainerPath);
                storeWatcher.StartWatch();
                ResetAllStoreChanges();
                cts = new CancellationTokenSource();
                Task.Run(ItemWatcher);
            }
        }

        /// <summary>
        /// Instances without a watcher leave the shared manager and watcher untouched, so they can
        /// disconnect without affecting others.
        /// </summary>
        public void Disconnect()
        {
            if (WithStoreWatcher)
            {
                if (storeWatcher != null)
                {
                    storeWatcher.StopWatch();
                    storeWatcher = null;
                }

                cts?.Cancel();

                if (dbStoreMan != null)
                {
                    dbStoreMan.Disconnect();
                    dbStoreMan = null;
                }
            }
        }

        #endregion

        #region Browse, CreateRecord, CreateStorageInfo

        /// <summary>
        /// Lazy iterator that yields nothing while no manager is connected. Records mode yields one
        /// StorageInfo per record with that record's path and ID. Storages mode yields one per
        /// storage with an empty path, RecordID -1 and every record path in DataStorePaths.
        /// </summary>
        public IEnumerable<StorageInfo> Browse(BrowseMode mode)
        {
            if (dbStoreMan != null)
            {
                foreach (var store in dbStoreMan.GetStorages())
                {
                    var records = dbStoreMan.GetRecords(store.ID);
                    if (mode == BrowseMode.Records)
                    {
                        foreach (var record in records)
                        {
                            yield return new StorageInfo(record.DataPath,
                                store.Topic, store.Layout, store.SystemID, store.Alias, store.ID, (int)record.ID, StorageStatus.Loaded);
                        }
                    }
                    else if (mode == BrowseMode.Storages)
                    {
                        var info = new StorageInfo("",
                            store.Topic, store.Layout, store.SystemID, store.Alias, store.ID, -1, StorageStatus.Loaded);
                        foreach (var record in records)
                        {
                            info.DataStorePaths.Add(record.DataPath);
                        }
                        yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Records whose folder is gone are left out, because CreateRecord returns null for them
        /// and removes their database entries. The list is sorted by StartTimestampTicks in
        /// ascending order.
        /// </summary>
        public List<RecordInfo> BrowseRecords(StorageInfo info)
        {
            var recordList = new List<RecordInfo>();
            foreach (var recInfo in dbStoreMan.GetRecords(info.StorageID))
            {
                var recRec = CreateRecord(recInfo);
                if (recRec != null)
                    recordList.Add(recRec);
            }
            recordList.Sort((x, y) =>
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;
                return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
            });

            return recordList;
        }

#endregion

#region Initialize

        /// <summary>
        /// If args[0] is given it must be a bool, and it selects the watcher. Folder and write
        /// limits are copied from this instance.
        /// </summary>
        public IDataStorage CreateNewInstance(params object[] args)
        {
            bool withObserver = false;
            if (args.Length > 0)
                withObserver = (bool)args[0];
            return new DataStorage_AnalyticsFile2(FolderPath, MaxDataWriteLength, MaxDataDuration, withObserver);
        }

        /// <summary>
        /// Runs under the shared lock: find or create the storage, build the record name, add the
        /// record, create the writer and its files, then store the writer's real folder.
        /// </summary>
        public IDataStorageItemWriter InitializeNewStorage(string topic, string alias, string recordName,
            TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            lock (objInitialize_Lock)
            {
                var hash = symInfo.Header.Hash;
                // The layout is replaced by the symbol header hash, so storages are matched by
                // symbol layout.
                desc.Layout = hash;

                var storageID = dbStoreMan.FindStorage(topic, desc.SystemID.ToString(), desc.Layout.ToString(), alias, deviceDesc?.SystemIDAlias);
                long nextAutoID = -1;
                // The next auto ID is fetched only when the name contains {AutoID}. Otherwise -1
                // goes to the wildcard replacement.
                if (recordName.Contains("{AutoID}"))
                    nextAutoID = dbStoreMan.GetRecordAutoID(storageID);

                var recName = Wildcards.CheckAndReplace(recordName, nextAutoID, topic, desc, true);

                //Rescan-Helper Datastore Path
                string systemIDname = desc.SystemID.ToString();
                // The folder path is ContainerPath/systemIDname/alias/recName, and systemIDname is
                // the device's SystemIDAlias when set, else the SystemID string.
                if (deviceDesc != null && !string.IsNullOrEmpty(deviceDesc.SystemIDAlias))
                    systemIDname = deviceDesc.SystemIDAlias;
                var paramStr = Path.Combine(ContainerPath, systemIDname, alias, recName);

                long locationID = 0;
                // A location is registered only when the address is non-empty or both latitude and
                // longitude are nonzero. Latitude 0.0 with longitude 8.5 and no address leaves
                // locationID at 0.
                if (deviceDesc != null && deviceDesc.Location != null)
                {
                    if (!string.IsNullOrEmpty(deviceDesc.Location.Address) ||
                        (deviceDesc.Location.DD_Latitude != 0.0 && deviceDesc.Location.DD_Longitude != 0.0))
                        locationID = dbStoreMan.FindLocation(deviceDesc.Location.Address,
                            deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                }
                // The record is added first so that its database ID can become the last folder
                // level. The path is then replaced by the writer's actual folder.
                var recID = dbStoreMan.AddRecord(paramStr, recName, desc.CycleTime, desc.DataSize,
                    storageID, desc.UtcTimeOffs, locationID);

                paramStr = Path.Combine(paramStr, recID.ToString());

                ASPStorage_Logging.LogDebug("Recording Folder:" + paramStr, "");
                var recorder = new TcIoTFileWriter(paramStr, symInfo, true);

                //Write File
                recorder.WriteDescription(desc, "Analytics.tad");
                // The .tas symbol file is what the rescan and the watcher look for to recognise a
                // record folder.
                recorder.WriteSymbolFile(symInfo, "Analytics.tas");
                var newRec = dbStoreMan.UpdateRecordPath(recID, recorder.Folder);

                var mgr = new DataStorageItem_AnalyticsFile2(recorder, newRec);
                mgr.MaxWriteLength = MaxDataWriteLength;
                mgr.MaxTimeRangePerFileInSek = MaxDataDuration;
                // Changes reported by the item are forwarded to StoreChange and coalesced with all
                // others.
                mgr.StoreChanges += Item_StoreChanges;

                return mgr;
            }
        }

        /// <summary>
        /// Rescan counterpart of InitializeNewStorage: it registers an existing folder at
        /// recordPath without writing files and returns the new record ID.
        /// </summary>
        private long InitializeRescanStorage(string topic, string alias, string recordName,
            TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc streamDesc, string recordPath)
        {
            lock (objInitialize_Lock)
            {
                var storageID = dbStoreMan.FindStorage(topic, streamDesc.SystemID.ToString(),
                    streamDesc.Layout.ToString(), alias, deviceDesc.SystemIDAlias);

                long locationID = 0;
                if (deviceDesc != null && deviceDesc.Location != null)
                {
                    if (!string.IsNullOrEmpty(deviceDesc.Location.Address) ||
                        (deviceDesc.Location.DD_Latitude != 0.0 && deviceDesc.Location.DD_Longitude != 0.0))
                        locationID = dbStoreMan.FindLocation(deviceDesc.Location.Address,
                            deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                }

                return dbStoreMan.AddRecord(recordPath, recordName, streamDesc.CycleTime, streamDesc.DataSize,
                    storageID, streamDesc.UtcTimeOffs, locationID);

            }
        }

        /// <summary>
        /// A RecordID of 0 or less means the whole storage, and then the first record from
        /// GetRecords is opened. The method returns null when the storage has no records or when
        /// any step throws, and the exception is logged.
        /// </summary>
        public IDataStorageItemReader InitializeExistingStorage(StorageInfo info)
        {
            lock (objInitialize_Lock)
            {
                try
                {
                    DBRecordStorageInfo rec;
                    if (info.RecordID <= 0) //all Records of the store
                    {
                        var recs = dbStoreMan.GetRecords(info.StorageID);
                        if (recs.Any())
                        {
                            rec = recs.First();
                        }
                        else
                            return null;
                    }
                    else //only one record
                    {
                        rec = dbStoreMan.GetRecord(info.RecordID);
                    }

                    var mgr = new DataStorageItem_AnalyticsFile2(rec);
                    mgr.MaxWriteLength = MaxDataWriteLength;
                    mgr.MaxTimeRangePerFileInSek = MaxDataDuration;
                    return mgr;
                }
                catch (Exception ex)
                {
                    ASPStorage_Logging.LogError(
                        "TwinCAT Analytics Storage Provider Stores: AnalyticsFile InitializeExistingStorage: " +
                        info.DataStorePath + " " + ex.Message, ex.StackTrace);
                }

                return null;
            }
        }

#endregion

#region Delete

        /// <summary>
        /// Does nothing when deleteSubRecords is false. Otherwise it deletes every record's folder
        /// and database entry, then the storage, marks the info Deleted and queues a notification.
        /// </summary>
        public void DeleteStorage(StorageInfo info, bool deleteSubRecords)
        {
            //NUR wenn alle SubRecords in der TotalStorage im info drinn sind
            if (deleteSubRecords)
            {
                foreach (var record in dbStoreMan.GetRecords(info.StorageID))
                {
                    DeleteRecord(record.ID);
                }
                dbStoreMan.DeleteStorage(info.StorageID);
                info.Status = StorageStatus.Deleted;
                StoreChange(info);
            }
        }

        /// <summary>
        /// The storage is reported Modified, or Deleted when this was its last record, in which
        /// case the storage entry is removed too.
        /// </summary>
        public void DeleteRecord(StorageInfo storage, RecordInfo record)
        {
            DeleteRecord(record.RecordID);

            storage.Status = StorageStatus.Modified;
            if (dbStoreMan.GetRecordCount(storage.StorageID) == 0)
            {
                dbStoreMan.DeleteStorage(storage.StorageID);
                storage.Status = StorageStatus.Deleted;
            }
            StoreChange(storage);
        }

        /// <summary>
        /// Deletes .tay files, in creation-time order, whose end time is before olderThan, a
        /// file-time value. It returns the end time of the first newer file, or olderThan when none
        /// is found, and returns DateTime.MinValue when that value cannot be converted.
        /// </summary>
        public DateTime DeleteDataTimeBased(string dataStorePath, long recordID, long olderThan)
        {
            //observe tay files as it looks like updating layout producing new file
            //Get Filelist order by creationdatetime
            // a new tay file will continue with lowest endtimestamp but deleting a tay is not possible movesto recycle bin

            var dict = new SortedList<long, string>();
            var di = new DirectoryInfo(dataStorePath);
            foreach (var file in di.EnumerateFiles("*.tay"))
            {
                dict.Add(file.CreationTimeUtc.Ticks, file.FullName);
            }

            var delFiles = new List<string>();
            var lastEndTime = (long)0;
            var lastOldEndtime = olderThan;
            bool fLoopflag = false;
            for (var i = 0; i < dict.Count; i++)
            {
                var file = dict.ElementAt(i).Value;

                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bool fopenEndtime = false;
                    //open File, check it is readable
                    using (var streamHeader = new TcIoTBinaryStreamHeader(fs))
                    {
                        // For version 1.0 headers the stream is reread from the start to take its
                        // EndTimestamp. If that read fails, the file is logged and skipped and is
                        // not deleted. Otherwise the header's StreamStopTime is used.
                        if (streamHeader.IsVersion(0x01, 0))
                        {
                            fs.Seek(0, SeekOrigin.Begin);
                            try
                            {
                                //try to read the tay
                                using (var streamTay = new TcIoTBinaryStream(fs, false, false))
                                {
                                    lastEndTime = streamTay.EndTimestamp;
                                }
                                fopenEndtime = true;
                            }
                            catch (Exception ex)
                            {
                                ASPStorage_Logging.LogError(
                                    "TwinCAT Analytics Storage Provider Stores: " + ex.Message, ex.StackTrace);
                                continue;
                            }
                        }
                        //use endtime from header
                        if (!fopenEndtime)
                            lastEndTime = streamHeader.StreamStopTime;

                        // Files with an end time of 0 are neither deleted nor used to stop the
                        // loop.
                        if (lastEndTime > 0)
                        {
                            if (lastEndTime < olderThan)
                                delFiles.Add(file);
                            else
                            {
                                // At the first file that is not older, i jumps to Count-2, so
                                // after the increment only the last file is still examined. For 10
                                // files with a hit at i=3, i becomes 8 and then file 9 is read.
                                // fLoopflag stops a second jump.
                                lastOldEndtime = lastEndTime;
                                //check if lastOldEndtime is endtime of last file in tay
                                if (dict.Count - 1 > i && !fLoopflag) //not the last file
                                // -2 kann zu find ein vorblick von 2 sein als ich haben will, aber da dann im nächsten if schon gestoped wird, macht das nichts
                                    i = dict.Count - 2; //beende Schleife
                                fLoopflag = true;
                            }
                        }
                    }
                }
            }

            //Try delete ...
            if (delFiles.Count > 0)
            {
                foreach (var del in delFiles)
                {
                    File.Delete(del);
                }
                // After deleting, a Loaded notification is queued for the record stored at this
                // path.
                var info = CreateStorageInfo(dataStorePath);
                StoreChange(info);
            }

            try
            {
                return DateTime.FromFileTime(lastOldEndtime);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Sizes are in KB, from Length/1024 truncated and sizeMB*1024. The method returns early
        /// while the total is below the limit. Otherwise it walks files from newest to oldest by
        /// creation time.
        /// </summary>
        public void DeleteDataDataBased(string dataStorePath, long recordID, long sizeMB)
        {
            //Get Filelist order by creationdatetime DESC
            long dirsize = 0;
            var fCnt = 1;
            var maxSize = sizeMB * 1024;
            bool fModify = false;

            var dict = new SortedList<long, FileInfo>();

            var di = new DirectoryInfo(dataStorePath);
            foreach (var file in di.EnumerateFiles("*.tay"))
            {
                dirsize += file.Length / 1024;
                dict.Add(file.CreationTimeUtc.Ticks, file);
            }

            if (dirsize < maxSize)
            {
                return;
            }

            //add from beginning till area is free again
            dirsize = 0;
            foreach (var file in dict.Reverse())
            {
                //never delete current writing file
                if (fCnt > 2)
                {
                    if (dirsize < maxSize)
                    {
                        dirsize += file.Value.Length / 1024;
                    }
                    else
                    {
                        File.Delete(file.Value.FullName);
                        fModify = true;
                    }
                }
                else
                {
                    fCnt++;
                    dirsize += file.Value.Length / 1024;
                }
            }

            //Update Database and publish changes if any
            if (fModify)
            {
                var info = CreateStorageInfo(dataStorePath);
                StoreChange(info);
            }
        }

#endregion

#region Status

        /// <summary>
        /// Runs on a task and queues a Loaded entry for every storage found by Browse.
        /// </summary>
        public void ResetAllStoreChanges()
        {
            Task.Run(ReadStores);
        }

        /// <summary>
        /// Takes the storage of the first record stored under storePath. Nothing is queued when no
        /// record matches.
        /// </summary>
        public void ResetStoreChanges(string storePath)
        {
            var records = dbStoreMan.GetRecords(storePath);
            if (records.Count() > 0)
            {
                var dbStorage = dbStoreMan.GetStorage(records.First().StorageID);
                StoreChange(new StorageInfo(storePath, dbStorage.Topic, dbStorage.Layout, dbStorage.SystemID, dbStorage.Alias,
                    dbStorage.ID, -1, StorageStatus.Loaded));
            }
        }

#endregion

#region support

        public DBRecordStorageInfo GetDBRecordInfo(StorageInfo info)
        {
            return dbStoreMan.GetRecord(info.RecordID);
        }

        public RecordInfo GetRecordInfo(DBRecordStorageInfo dbRec)
        {
            return CreateRecord(dbRec);
        }

        /// <summary>
        /// Returns null and removes the database entry when the record folder is missing, and also
        /// returns null, with a log entry, when reading fails.
        /// </summary>
        private RecordInfo CreateRecord(DBRecordStorageInfo recInfo)
        {
            RecordInfo recRec = null;

            if (Directory.Exists(recInfo.DataPath))
            {
                using (var tcFile = new TcIoTSqLiteFile(recInfo.DataPath, true, false, -1))
                {
                    try
                    {
                        var strPath = Path.Combine(tcFile.Path, tcFile.Folder, "Times.tmp");
                        long timestampEnd = 0;
                        try
                        {
                            if (File.Exists(strPath))
                            {
                                // The last 8 bytes of Times.tmp hold an Int64 end time. Any error
                                // reading it is ignored and leaves timestampEnd at 0.
                                using (var reader = new BinaryReader(File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                {
                                    if (reader.BaseStream.Length >= 8)
                                    {
                                        reader.BaseStream.Seek(-8, SeekOrigin.End);
                                        timestampEnd = reader.ReadInt64();
                                    }
                                    reader.Close();
                                }
                            }
                        }
                        catch { }
                        // Build Record for DataStorages BrowseRecord Tree

                        recRec = new RecordInfo(recInfo.ID, recInfo.Alias, recInfo.Alias);
                        // Sub-records are walked in EndTimestamp order. The start is taken from
                        // the first one with a nonzero start, and the end from the last one.
                        foreach (var rec in tcFile.Records.OrderBy(r => r.EndTimestamp))
                        {
                            if (recRec.StartTimestampTicks == 0)
                                recRec.StartTimestampTicks = rec.StartTimestamp;
                            recRec.EndTimestampTicks = rec.EndTimestamp;
                        }

                        //überschreibe den endstamp wenn zeit im File vorhanden ist
                        if (timestampEnd > 0)
                            recRec.EndTimestampTicks = timestampEnd;
                    }
                    catch (Exception ex)
                    {
                        ASPStorage_Logging.LogError(
                            "TwinCAT Analytics Storage Provider Create Record: " + ex.Message + "", ex.StackTrace);
                        recRec = null;
                    }
                }
            }
            else
                dbStoreMan.DeleteRecord(recInfo.ID);

            return recRec;
        }

        /// <summary>
        /// Builds a Loaded info for the database record stored under this path, used for change
        /// notifications after file deletions.
        /// </summary>
        StorageInfo CreateStorageInfo(string dataStorePath)
        {
            var dbRec = dbStoreMan.GetRecord(dataStorePath);
            return new StorageInfo(dataStorePath, dbRec.StorageID, (int)dbRec.ID,
                StorageStatus.Loaded);
        }

        /// <summary>
        /// A failure to delete the folder is logged, but the database entry is still removed and
        /// empty parent folders are still pruned.
        /// </summary>
        void DeleteRecord(long recordID)
        {
            var rec = dbStoreMan.GetRecord(recordID);
            //delete alyfiles folder
            if (Directory.Exists(rec.DataPath))
            {
                try
                {
                    Directory.Delete(rec.DataPath, true);
                }
                catch (Exception ex)
                {
                    ASPStorage_Logging.LogError(
                        "TwinCAT Analytics Storage Provider Delete Record: " + ex.Message + "", ex.StackTrace);
                }
            }

            //delete db
            dbStoreMan.DeleteRecord(rec.ID);

            //delete empty folder ...
            CheckEmptyFolder(Path.GetDirectoryName(rec.DataPath));
        }

        /// <summary>
        /// Deletes empty directories upward one level at a time. It stops at the first non-empty
        /// directory or when listing throws, and that error is logged at debug level.
        /// </summary>
        void CheckEmptyFolder(string path)
        {
            try
            {
                bool isEmpty = Directory.GetFileSystemEntries(path).Length == 0;
                if (isEmpty)
                {
                    try
                    {
                        Directory.Delete(path, false);
                    }
                    catch (Exception ex)
                    {
                        ASPStorage_Logging.LogError(
                            "TwinCAT Analytics Storage Provider Delete Empty Folder: " + ex.Message + "", ex.StackTrace);
                    }

                    CheckEmptyFolder(Path.GetDirectoryName(path));
                }
            }
            catch (Exception ex)
            {
                ASPStorage_Logging.LogDebug(
                    "TwinCAT Analytics Storage Provider Delete Empty Folder: " + ex.Message + "", ex.StackTrace);
            }
        }

        void ReadStores()
        {
            var dict = Browse(BrowseMode.Storages);
            foreach (var store in dict)
            {
                StoreChange(store);
            }
        }

        /// <summary>
        /// Every 500 ms it raises StoreChanges for a snapshot of the pending keys and then clears
        /// the map.
        /// </summary>
        void ItemWatcher()
        {
            while (!cts.Token.IsCancellationRequested)
            {
                foreach (var key in storageEvents.Keys.ToList())
                    OnStoreChanges(storageEvents[key]);

                storageEvents.Clear();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Walks the whole FolderPath tree and registers every folder holding a .tas file as a
        /// record through InitializeRescanStorage.
        /// </summary>
        void RescanStore()
        {
            ASPStorage_Logging.LogInfo("TwinCAT Analytics Storage Provider Rescan Store...");
            var ct = new CancellationTokenSource();
            var dirInfo = new DirectoryInfo(FolderPath);
            Rescan_Browse(dirInfo, ct.Token);
            ASPStorage_Logging.LogInfo("TwinCAT Analytics Storage Provider Rescan Store...Done");
        }

        void Rescan_Browse(DirectoryInfo dirInfo, CancellationToken ct)
        {
            // Depth-first: child folders are registered before their parent.
            foreach (var di in dirInfo.GetDirectories())
            {
                Rescan_Browse(di, ct);
                if (ct.IsCancellationRequested)
                    return;
            }

            var foundHash = dirInfo.EnumerateFiles("*.tas").FirstOrDefault();
            if (foundHash != null)
            {
                try
                {
                    // MetaData.xml is looked up in the parent of the record folder. When it is
                    // present, its ASP_MetaData children supply the topic parts, IDs, record name
                    // and location. Otherwise the stream values come from the file's description
                    // or, lacking that, from its first header with the fixed unknown SystemID.
                    var parentMetaData = dirInfo.Parent.EnumerateFiles("MetaData.xml").FirstOrDefault();
                    //Construct Device-/StreamDescription for Initialize Rescan
                    var dDeviceDes = new TcIoTDevice_Desc();
                    dDeviceDes.SystemIDAlias = "";
                    dDeviceDes.Location = new GeoData();

                    var dStreamDes = new TcIoTStream_Desc();
                    dStreamDes.Source = "";

                    //Check for MetaData.xml from ASP Recorder
                    string strTopic = string.Empty;
                    string strStackID = string.Empty;
                    string strStreamID = string.Empty;
                    string strAlias = string.Empty;
                    string strRecord = string.Empty;
                    if (parentMetaData != null)
                    {
                        var xmlDoc = new System.Xml.XmlDocument();
                        xmlDoc.Load(parentMetaData.FullName);
                        //Read MetaData to create Description
                        foreach (System.Xml.XmlNode nd in xmlDoc.SelectSingleNode("//ASP_MetaData").ChildNodes)
                        {
                            switch (nd.Name)
                            {
                                case "StackID":
                                    strStackID = nd.InnerText;
                                    break;
                                case "StreamID":
                                    strStreamID = nd.InnerText;
                                    break;
                                case "SystemID":
                                    dStreamDes.SystemID = Guid.Parse(nd.InnerText);
                                    break;
                                case "Layout":
                                    dStreamDes.Layout = Guid.Parse(nd.InnerText);
                                    break;
                                case "CycleTime":
                                    dStreamDes.CycleTime = UInt32.Parse(nd.InnerText);
                                    break;
                                case "DataSize":
                                    dStreamDes.DataSize = UInt32.Parse(nd.InnerText);
                                    break;
                                case "Alias":
                                    strAlias = nd.InnerText;
                                    break;
                                case "RecordName":
                                    strRecord = nd.InnerText;
                                    break;
                                case "Address":
                                    dDeviceDes.Location.Address = nd.InnerText;
                                    break;
                                case "Latitude":
                                    dDeviceDes.Location.Latitude = nd.InnerText;
                                    break;
                                case "Longitude":
                                    dDeviceDes.Location.Longitude = nd.InnerText;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        //get inforamtion from tas the header or tad if available
                        using (var tcFile = new TcIoTSqLiteFile(dirInfo.FullName, false, false, -1))
                        {
                            if (tcFile.Description != null && tcFile.Description.Description != null)
                            {
                                dStreamDes.Source = tcFile.Description.Description.Source;
                                dStreamDes.SystemID = tcFile.Description.Description.SystemID;
                                dStreamDes.CycleTime = tcFile.Description.Description.CycleTime;
                                dStreamDes.DataSize = tcFile.Description.Description.DataSize;
                                dStreamDes.Layout = tcFile.Description.Description.Layout;
                            }
                            else
                            {
                                var header = tcFile.GetFirstHeader();
                                dStreamDes.Source = "";
                                dStreamDes.SystemID = UnknownAlyFileSystemID;
                                dStreamDes.CycleTime = header.CycleTime;
                                dStreamDes.DataSize = header.DataSize;
                                dStreamDes.Layout = tcFile.SymbolInfo.Header.Hash;
                            }
                        }
                    }

                    // Without StackID and StreamID the record falls under a fixed topic. Otherwise
                    // the StackID, with trailing slashes removed, is joined with the StreamID:
                    // "Plant/" and "S1" give "Plant/S1".
                    if (string.IsNullOrWhiteSpace(strStackID) && string.IsNullOrWhiteSpace(strStreamID))
                    {
                        strTopic = "AnalyticsStorageProvider/UnknownAnalyticsFile";
                    }
                    else
                    {
                        strTopic = strStackID.TrimEnd('/') + "/" + strStreamID;
                    }

                    if (string.IsNullOrWhiteSpace(strRecord))
                    {
                        // A parent named "Record(Line1)" gives "Line1", because Substring(7) drops
                        // "Record(" and TrimEnd removes the closing parenthesis.
                        if (dirInfo.Parent.Name.StartsWith("Record("))
                        {
                            strRecord = dirInfo.Parent.Name.Substring(7).TrimEnd(')');
                        }
                        else
                        {
                            strRecord = "Record";
                        }
                    }
                    InitializeRescanStorage(strTopic, strAlias, strRecord, dDeviceDes, dStreamDes, dirInfo.FullName);
                }
                catch (Exception ex)
                {
                    ASPStorage_Logging.LogError(
                        "TwinCAT Analytics Storage Provider Rescan Store: " + ex.Message + "", ex.StackTrace);
                }
            }

            if (ct.IsCancellationRequested)
            {
                return;
            }
        }

        /// <summary>
        /// AddOrUpdate keeps only the newest info per key. The watcher's counter is raised so that
        /// its next pass recomputes counts and size.
        /// </summary>
        void StoreChange(StorageInfo info)
        {
            storageEvents.AddOrUpdate(info.Key(true, true), info, (key, oldVal) =>
            {
                return info;
            });
            storeWatcher?.StoreChange();
        }

        void Item_StoreChanges(object sender, StoreChangesEventArgs e)
        {
            StoreChange(e.StoreInfo);
        }

        protected void OnStoreChanges(StorageInfo info)
        {
            StoreChanges?.Invoke(this, new StoreChangesEventArgs(info));
        }

#endregion
    }
}
