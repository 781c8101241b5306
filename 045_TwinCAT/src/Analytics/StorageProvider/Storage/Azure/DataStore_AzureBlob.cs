/*
 * Keeps TwinCAT Analytics recordings in an Azure Blob Storage container and keeps an index of
 * storages, records and locations in an AzureStoreManager. _Connect must run first: it creates the
 * container client and the store manager, and when the manager flags StoreRescan it starts
 * RescanStore, which rebuilds the index from blob metadata. A new record gets a folder built from
 * the system ID alias (or system ID), the recording alias, the record name and the record ID. That
 * folder holds an Analytics.tas symbol blob and an Analytics.tad description blob whose metadata
 * the rescan reads back. Browsing reads the index and lists blobs to derive record time ranges.
 * CanWrite, CanRead and CanDelete probe a separate test blob in that order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;

using Logging.Logger;

using Newtonsoft.Json.Linq;

using TwinCAT;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Extensions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.Azure
{
    /// <summary>
    /// Azure Blob implementation of DataStore. Index queries go through dbStoreMan and blob traffic
    /// goes through analyticsContainer. Both are null until _Connect and are cleared again by
    /// _Disconnect, so every member that reads them needs a live connection.
    /// </summary>
    public class DataStore_AzureBlob : DataStore
    {
        /// <summary>
        /// Directory of the assembly that holds this class, passed to every base constructor call
        /// as the store's working path.
        /// </summary>
        protected static string GetExecutingPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private bool WithStoreWatcher = false;

        /// <summary>
        /// Client for ContainerName. It is created in _Connect and set to null in _Disconnect.
        /// Every upload, listing and delete for recordings uses it.
        /// </summary>
        private BlobContainerClient analyticsContainer;

        /// <summary>
        /// Applied in _Connect to the static ServicePointManager.SecurityProtocol, so the setting
        /// reaches the whole process and not only this store.
        /// </summary>
        private SecurityProtocolType TlsType;

        /// <summary>
        /// File time written into the test CSV by CanWrite, so each probe upload carries a distinct
        /// value.
        /// </summary>
        private long TestTimeStamp;

        /// <summary>
        /// Serialises the create-or-reconnect step for the store manager in _Connect.
        /// </summary>
        private object objDBStoreManLock = new object();

        /// <summary>
        /// Container used only by the CanWrite, CanRead and CanDelete probes, kept apart from
        /// ContainerName so the probes never touch recording blobs.
        /// </summary>
        private string TestContainerName = "testdatacontainer";

        /// <summary>
        /// Name of the single probe blob. CanWrite writes it, CanRead expects to find it and
        /// CanDelete removes it.
        /// </summary>
        private string TestBlobName = "testblob";

        /// <summary>
        /// Typed view of the base store manager. It is null while no manager is set, because the
        /// setter below admits only this type or null.
        /// </summary>
        protected AzureStoreManager dbStoreMan => dbStoreManBase as AzureStoreManager;
        /// <summary>
        /// Overrides the base property so that no other manager type can be stored here.
        /// </summary>
        protected override IBaseStoreManager dbStoreManBase
        {
            get
            {
                return base.dbStoreManBase;
            }
            set
            {
                // Any other type throws InvalidCastException, so the `as` cast in dbStoreMan can
                // only yield null when nothing is set.
                if (value is AzureStoreManager || value is null)
                {
                    base.dbStoreManBase = value;
                }
                else
                {
                    throw new InvalidCastException("BaseStoreManager must be of type AlyDBStoreManager or null.");
                }
            }
        }
        /// <summary>
        /// Leaves ConnectionString, ContainerName and Storagename null and StorageGuid empty. The
        /// base class receives only the update callback and the assembly path.
        /// </summary>
        public DataStore_AzureBlob(StorageUpdates storageUpdate) : base(storageUpdate, GetExecutingPath())
        {

        }
        /// <summary>
        /// Unpacks the settings object into the full constructor, including the TLS type and the
        /// store-watcher flag.
        /// </summary>
        public DataStore_AzureBlob(AzureStorageSettings settings, StorageUpdates storageUpdate) :
                                    this(settings.ConnString,
                                         settings.StorageInfos.StorageName,
                                         settings.StorageInfos.StorageGUID,
                                         storageUpdate,
                                         settings.ContainerName,
                                         settings.MaxWriteLen,
                                         settings.MinWritePeriodMs,
                                         settings.MaxDuration,
                                         settings.WithStoreWatcher,
                                         settings.TlsType)
        {
        }
        /// <summary>
        /// Defaults: container "analyticsdatastorage", a write length of 284000 and a minimum write
        /// period of 30000 ms, both passed to the base. DataDuration 600 later becomes the per-file
        /// time range in seconds. The TLS default is SystemDefault.
        /// </summary>
        public DataStore_AzureBlob(string connString, string storagename, Guid storageGuid, StorageUpdates storageUpdate, string containerName = "analyticsdatastorage", long DataWriteLen = 284000, long minWritePeriodMs = 30000, int DataDuration = 600, bool withStoreWatcher = false, SecurityProtocolType tlsType = SecurityProtocolType.SystemDefault) : base(storageUpdate, GetExecutingPath(), DataWriteLen, minWritePeriodMs)
        {
            StorageGuid = storageGuid;
            Storagename = storagename;
            ConnectionString = connString;
            ContainerName = containerName;
            MaxDataDuration = DataDuration;
            TlsType = tlsType;
            WithStoreWatcher = withStoreWatcher;
        }

        public string ConnectionString { get; }
        public string ContainerName { get; }
        /// <summary>
        /// Passed to every storage item as MaxTimeRangePerFileInSek and reported as
        /// MaxBlobDurationSeconds, so it is a count of seconds.
        /// </summary>
        public int MaxDataDuration { get; }

        public override eStoreType StoreType => eStoreType.AzureBlob;

        public override string Storagename { get; }
        public override Guid StorageGuid { get; }

        /// <summary>
        /// Paths from GetRecordingPath are rooted at the system ID alias whenever one is set, which
        /// is why the base class is told to take that alias into account for alias uniqueness.
        /// </summary>
        protected override bool UseSystemIDAliasForAliasUniqueness => true;

        /// <summary>
        /// Copies every connection setting of this instance. Only the store-watcher flag comes from
        /// args. args[0] must be a bool or the cast throws, and with no args the flag is false.
        /// </summary>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            bool withStoreWatcher = false;
            if (args.Length > 0)
            {
                withStoreWatcher = (bool)args[0];
            }
            return new DataStore_AzureBlob(ConnectionString, Storagename, StorageGuid, this.StorageUpdate, ContainerName, MaxDataWriteLength, MinWritePeriodMs, MaxDataDuration, withStoreWatcher, TlsType);
        }

        /// <summary>
        /// Builds a fresh instance from default AzureStorageSettings that carry only the given
        /// GUID, sharing this store's update callback.
        /// </summary>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            return new DataStore_AzureBlob(new AzureStorageSettings(storageGuid), this.StorageUpdate);
        }

        /// <summary>
        /// Returns null for any settings object that is not AzureStorageSettings, so callers can
        /// probe several store types with the same settings.
        /// </summary>
        public override DataStore CreateNewInstance(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
            if (settings is AzureStorageSettings azureSettings)
            {
                return new DataStore_AzureBlob(azureSettings, storageUpdates);
            }

            return null;
        }

        /// <summary>
        /// Creates the index entries and blobs for a new record. It finds or creates the storage,
        /// adds the record, uploads Analytics.tas and Analytics.tad, then stores the final path. On
        /// any exception it logs, rolls back a storage created in this call and returns null.
        /// </summary>
        protected override DataStorageItem _InitializeNewStorageItem(string topic,
                                                                    string alias,
                                                                    string recordName,
                                                                    TcIoTDevice_Desc deviceDesc,
                                                                    TcIoTStream_Desc desc,
                                                                    TcIoTSymbolStream symInfo)
        {
            // Declared outside the try so the catch block can pass them to
            // RollBackNewStorageIfNeeded.
            long storageID = 0;
            bool isNew = false;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // The layout is taken from the symbol header hash before the lookup, so
                // FindStorage and the blob metadata both use the hash of the actual symbol buffer.
                desc.Layout = symInfo.Header.Hash;
                storageID = dbStoreMan.FindStorage(topic, desc.SystemID.ToString(), desc.Layout.ToString(), desc.DataSize, out isNew, alias, deviceDesc?.SystemIDAlias, desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream, desc.StreamType, 1, desc.Source);
                // Records that this call created the storage, which the catch path relies on when
                // it rolls back.
                MarkStorageCreatedIfNew(isNew, storageID);

                // Stays -1 unless the record name asks for an auto ID. That -1 is also written as
                // the recordAutoID metadata value.
                long autoID = -1;
                if (recordName.Contains("{AutoID}"))
                {
                    autoID = dbStoreMan.GetRecordAutoID(storageID);

                }
                // Diacritics are stripped and wildcards are replaced before the name is used. The
                // unsanitised result is kept as the record alias in the index and metadata.
                string recordingAlias = Wildcards.CheckAndReplace(recordName.RemoveDiacritics(), autoID, topic, desc, true);
                // A true result means the name had to be changed, and only then is a warning
                // logged. The sanitised value is used for the path in either case.
                if (AliasNameValidator.TrySanitizePathSegment(recordingAlias, out string sanitizedRecordingAlias))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("record name", recordingAlias, sanitizedRecordingAlias));
                }

                // Example, with no sanitising and no disambiguation suffix: system ID alias
                // "Line1", alias "Press" and record name "Run" give "Line1/Press/Run".
                string basePath = $"{GetRecordingPath(desc.SystemID.ToString(), deviceDesc?.SystemIDAlias, alias, storageID, true)}/{sanitizedRecordingAlias}";
                long locationID = 0;
                // A location is looked up only when there is an address or both decimal
                // coordinates are non-zero. Otherwise locationID stays 0, and the metadata block
                // below then skips the location keys.
                if (deviceDesc?.Location != null)
                {
                    if (!string.IsNullOrEmpty(deviceDesc.Location.Address) || deviceDesc.Location.DD_Latitude != 0 && deviceDesc.Location.DD_Longitude != 0)
                    {
                        locationID = dbStoreMan.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                    }
                }
                // The record is added with the path that still lacks its ID, because the ID is
                // only known from this call. UpdateRecordPath stores the final path further down.
                long recordId = dbStoreMan.AddRecord(basePath, recordingAlias, (long)desc.CycleTime, desc.DataSize, storageID, desc.UtcTimeOffs, locationID);

                // The record ID becomes the last folder segment. With ID 42 the example path
                // becomes "Line1/Press/Run/42".
                basePath = $"{basePath}/{recordId}";

                // The raw symbol buffer is stored as Analytics.tas. CreateRecord treats this blob
                // as the marker that a new-layout record folder holds data.
                string path = $"{basePath}/Analytics.tas";
                BlobClient blob = analyticsContainer.GetBlobClient(path);
                byte[] content = symInfo.GetRawBuffer();
                blob.Upload(new BinaryData(content));

                path = $"{basePath}/Analytics.tad";
                blob = analyticsContainer.GetBlobClient(path);

                // Blob metadata travels as HTTP headers and must be ASCII, hence ConvertToAscii on
                // every free-text value. _Browse reads these exact keys back during a rescan.
                BlobUploadOptions blobUploadOptions = new BlobUploadOptions();
                blobUploadOptions.Metadata = new Dictionary<string, string>
                {
                    { "topic", ConvertToAscii(topic) },
                    { "systemID", desc.SystemID.ToString() },
                    { "layout", desc.Layout.ToString() },
                    { "recordingAlias", ConvertToAscii(alias) },
                    { "recordAlias", ConvertToAscii(recordingAlias) },
                    { "cycleTime", desc.CycleTime.ToString() },
                    { "dataSize", desc.DataSize.ToString() },
                    { "utcTimeOffs", desc.UtcTimeOffs.ToString() },
                    { "systemIDAlias", ConvertToAscii(string.IsNullOrEmpty(deviceDesc?.SystemIDAlias) ? desc.SystemID.ToString() : deviceDesc.SystemIDAlias) },
                    { "recordAutoID", autoID.ToString() },
                    { "streamType", desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream.ToString() : HistoricalRecordingInfo.RecordingStreamType.CyclicStream.ToString() },
                    { "loggerStreamType", desc.StreamType ?? string.Empty }
                };
                // A positive locationID implies deviceDesc and its Location were non-null above.
                // Longitude and latitude go into the metadata in their string form, not as the
                // decimal values used for the lookup.
                if (locationID > 0)
                {
                    if (!string.IsNullOrEmpty(deviceDesc.Location.Address))
                    {
                        blobUploadOptions.Metadata.Add("address", ConvertToAscii(deviceDesc.Location.Address));
                    }
                    if (deviceDesc.Location.Longitude != String.Empty)
                    {
                        blobUploadOptions.Metadata.Add("longitude", ConvertToAscii(deviceDesc.Location.Longitude));
                    }
                    if (deviceDesc.Location.Latitude != String.Empty)
                    {
                        blobUploadOptions.Metadata.Add("latitude", ConvertToAscii(deviceDesc.Location.Latitude));
                    }
                }

                // The serialised stream description is uploaded as Analytics.tad together with the
                // metadata. A rescan looks for this blob to rediscover the recording.
                byte[] str = desc.ToRawData();
                blob.Upload(new BinaryData(str), blobUploadOptions, cancellationToken: default);

                // Stores the path that includes the ID and reads the record back with its storage
                // and location. An ID mismatch throws, which sends control to the catch block and
                // its rollback.
                AzureBlobRecordInfo blobRec = dbStoreMan.UpdateRecordPath(recordId, basePath, includeStorageInfo: true, includeLocationInfo: true);
                if (blobRec.ID != recordId)
                {
                    throw new Exception("No Record entry in AzureBlob SQLite helper DB. -> RecordID " + recordId);
                }

                // The storage item writes data blobs through the shared container client, limited
                // by the write length, the write period and the per-file duration.
                return new DataStorageItem_AzureBlob(StorageGuid, analyticsContainer, blobRec, MaxDataWriteLength, MinWritePeriodMs, StorageUpdate)
                {
                    MaxTimeRangePerFileInSek = MaxDataDuration,
                };
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null. Only a storage that this call created is
                // rolled back.
                LogError($"Error initializing access to Storage Source: {ex.Message}", "");
                RollBackNewStorageIfNeeded(isNew, storageID);
                return null;
            }

        }
        /// <summary>
        /// Reopens a record that is already in the index. Storage and location info are loaded with
        /// it, and any exception, including a missing record, gives null.
        /// </summary>
        protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
        {
            try
            {
                AzureBlobRecordInfo blobRecordInfo = this.dbStoreMan.GetRecord(info.RecordID, true, true);
                return new DataStorageItem_AzureBlob(StorageGuid, this.analyticsContainer, blobRecordInfo, this.MaxDataWriteLength, this.MinWritePeriodMs, this.StorageUpdate)
                {
                    MaxTimeRangePerFileInSek = this.MaxDataDuration
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unsanitised "root/alias" key of another recording, using the same root choice as
        /// GetRecordingPath. It is handed to GetPathDisambiguationIndex as a delegate.
        /// </summary>
        private string BuildOriginalFolderKey(HistoricalRecordingInfo recording)
        {
            return $"{(!string.IsNullOrEmpty(recording.SystemIDAlias) ? recording.SystemIDAlias : recording.SystemID)}/{recording.Alias}";
        }

        /// <summary>
        /// Sanitised counterpart of BuildOriginalFolderKey, so the base class can detect distinct
        /// recordings that sanitise to the same folder.
        /// </summary>
        private string BuildSanitizedFolderKey(HistoricalRecordingInfo recording)
        {
            AliasNameValidator.TrySanitizePathSegment(!string.IsNullOrEmpty(recording.SystemIDAlias) ? recording.SystemIDAlias : recording.SystemID, out string sanitizedSystemIDAlias);
            AliasNameValidator.TrySanitizePathSegment(recording.Alias, out string sanitizedAlias);
            return $"{sanitizedSystemIDAlias}/{sanitizedAlias}";
        }

        /// <summary>
        /// Sets TLS, creates the container if it is missing, then under the lock either creates the
        /// store manager or reconnects the existing one. It returns true whenever no exception is
        /// thrown.
        /// </summary>
        protected override bool _Connect(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ServicePointManager.SecurityProtocol = TlsType;
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Creating BlobContainer");
            analyticsContainer = new BlobContainerClient(ConnectionString, ContainerName);
            // The container has to exist before a rescan starts, because RescanStore lists it
            // through analyticsContainer.
            analyticsContainer.CreateIfNotExists();

            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to connect...");
            lock (objDBStoreManLock)
            {
                if (dbStoreMan is null)
                {
                    dbStoreManBase = new AzureStoreManager(StorageGuid.ToString(), ASPDefinitions.sConfigFolderPath);
                    // The flag is cleared before the rescan starts, so a later reconnect does not
                    // start a second one from the same flag.
                    if (dbStoreMan.StoreRescan)
                    {
                        dbStoreMan.StoreRescan = false;
                        StartRescan(RescanStore);
                    }
                }
                else
                {
                    dbStoreMan.Connect();
                }

            }
            return true;

        }

        /// <summary>
        /// Drops the container client, then disconnects and clears the manager. The next _Connect
        /// therefore builds a new manager, which may ask for a rescan again.
        /// </summary>
        protected override void _Disconnect()
        {
            analyticsContainer = null;
            if (dbStoreMan is not null)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Disconnecting");
                dbStoreMan.Disconnect();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Clearing Storemanager");
                dbStoreManBase = null;
                OnStatusMessageReceived(DataStoreCheckStatus.Successfull, "Disconnected!");
            }
        }

        /// <summary>
        /// Reports success without contacting the service. Real checks are done by CanWrite,
        /// CanRead and CanDelete.
        /// </summary>
        public override Task<bool> CheckConnection()
        {
            return Task.Run(() => { return true; });
        }

        /// <summary>
        /// Iterator, so nothing runs until the result is enumerated. The whole index is copied into
        /// a list first, so an index error surfaces at the first MoveNext, where it is logged and
        /// rethrown. A missing manager yields an empty sequence.
        /// </summary>
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            if (dbStoreMan is not null)
            {
                List<AzureBlobStorageInfo> infos;
                try
                {
                    infos = dbStoreMan.GetStorages().ToList();
                }
                catch (Exception ex)
                {
                    LogDebug($" Error Browsing {"AzureBlob_" + this.StorageGuid}:{ex.Message.ToString()}", "");
                    throw;
                }
                foreach (AzureBlobStorageInfo info in infos)
                {
                    yield return new HistoricalRecordingInfo(info.Topic,
                                                            info.Layout,
                                                            info.SystemID,
                                                            info.Alias,
                                                            info.StreamType,
                                                            info.ID,
                                                            HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                                                            info.SystemIDAlias,
                                                            info.SystemSource,
                                                            info.LoggerStreamType);
                }

            }

        }

        /// <summary>
        /// Runs CreateRecord for each indexed record of the recording in parallel. Each call lists
        /// that record's blobs, and records without a data file are removed from the index and left
        /// out. The result is ordered by start timestamp.
        /// </summary>
        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            object addRecordToListLock = new object();
            ConcurrentBag<RecordInfo> recordBag = new ConcurrentBag<RecordInfo>();

            List<AzureBlobRecordInfo> recInfos = new List<AzureBlobRecordInfo>();

            // Location info is loaded so each RecordInfo carries its record's location. Storage
            // info is skipped because the caller's recording info is reused.
            recInfos.AddRange(dbStoreMan.GetRecords(info.HistoricalID, includeStorageInfo: false, includeLocationInfo: true).ToList());

            _ = Parallel.ForEach(recInfos, rec =>
              {
                  RecordInfo record = CreateRecord(rec, info);
                  if (record is not null)
                  {
                      lock (addRecordToListLock)
                      {
                          recordBag.Add(record);
                      }
                  }
              });


            var result = recordBag.ToList();
            // Nulls sort first. The bag only ever receives non-null records, so in practice this
            // orders by StartTimestampTicks.
            result.Sort((x, y) =>
            {
                if (x == null && y == null) { return 0; }
                if (x == null) { return -1; }
                if (y == null) { return 1; }
                return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
            });
            return result;
        }

        /// <summary>
        /// This store has no sub-records, so callers receive null rather than an empty list.
        /// </summary>
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            return null;
        }

        /// <summary>
        /// recordingID is a storage ID. The recording info is built from the storage attached to
        /// that storage's first record.
        /// </summary>
        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            var rec = dbStoreMan.GetFirstRecordByStorageID(recordingID, includeStorageInfo: true, includeLocationInfo: false);
            return new HistoricalRecordingInfo(rec.Storage.Topic, rec.Storage.Layout, rec.Storage.SystemID, rec.Storage.Alias, rec.Storage.StreamType, rec.Storage.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, rec.Storage.SystemIDAlias, rec.Storage.SystemSource, rec.Storage.LoggerStreamType);
        }

        public override long GetRecordCountByStorage(long storageID)
        {
            return dbStoreMan.GetRecordCount(storageID);
        }

        /// <summary>
        /// Storage info is loaded only when the caller passes no recording info, which is then
        /// built from it. CreateRecord may delete the record from the index and return null when
        /// its folder holds no data file.
        /// </summary>
        public override TwinCAT.Analytics.StorageProvider.Info.RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
        {

            try
            {
                var recInfo = dbStoreMan.GetRecord(recordID, histRecordingInfo is null, false);
                if (histRecordingInfo is null)
                {
                    histRecordingInfo = new HistoricalRecordingInfo(recInfo.Storage.Topic, recInfo.Storage.Layout, recInfo.Storage.SystemID, recInfo.Storage.Alias, recInfo.Storage.StreamType, recInfo.Storage.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, recInfo.Storage.SystemIDAlias, recInfo.Storage.SystemSource, recInfo.Storage.LoggerStreamType);
                }
                return CreateRecord(recInfo, histRecordingInfo);
            }
            catch (Exception ex)
            {

                LogDebug($" Error Browsing {"AzureBlob_" + this.StorageGuid}:{ex.Message.ToString()}", "");
                throw;
            }
        }

        /// <summary>
        /// Returns null when no manager is connected or the index has no storage for the ID, which
        /// shows up as an ID of 0 or less.
        /// </summary>
        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            try
            {
                if (dbStoreMan is not null)
                {
                    var storage = dbStoreMan.GetStorage(recordingID);
                    if (storage.ID <= 0)
                    {
                        return null;
                    }
                    return new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias, storage.StreamType, storage.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                LogDebug($" Error Browsing {"AzureBlob_" + this.StorageGuid}:{ex.Message.ToString()}", "");
                throw;
            }
        }

        /// <summary>
        /// The layout comes from the storage and must parse as a Guid, otherwise Guid.Parse throws.
        /// The cycle time comes from the first record of the storage, and the data size from the
        /// storage.
        /// </summary>
        public override void GetHeader(HistoricalRecordingInfo recordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
        {
            var storage = dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            layout = Guid.Parse(storage.Layout);
            cycleTime = (uint)dbStoreMan.GetFirstRecordByStorageID(recordingInfo.HistoricalID, false, false).CycleTime;
            dataSize = (uint)storage.DataSize;
        }
        /// <summary>
        /// Uses the newest record that has a location, taken as the one with the highest ID. It
        /// returns true when there is an address or both coordinates are non-zero, so address "",
        /// longitude 7.1, latitude 0 gives false.
        /// </summary>
        public override bool GetLocation(HistoricalRecordingInfo recordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
    {
      address = string.Empty;
      longitude = 0.0;
      latitude = 0.0;
      varyingRecordLocations = false;
      AzureBlobStorageInfo storage = this.dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            AzureBlobRecordInfo recordInfo = this.dbStoreMan.GetRecords(recordingInfo.HistoricalID, false, true).OrderByDescending(r => r.ID).FirstOrDefault(r => r.Location != null);
      if (recordInfo.Location != null)
      {
        address = recordInfo.Location.Address;
        longitude = recordInfo.Location.Longitude;
        latitude = recordInfo.Location.Latitude;
        return !string.IsNullOrEmpty(address) || longitude != 0.0 && latitude != 0.0;
      }
      return false;
    }

    /// <summary>
    /// Returns the container name plus the recording folder. The folder is taken from the first
    /// record's path when possible and rebuilt with GetRecordingPath otherwise.
    /// </summary>
    public override TwinCAT.Analytics.StorageProvider.Helper.Properties.TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo(HistoricalRecordingInfo recordingInfo)
    {
      if (recordingInfo == null || string.IsNullOrEmpty(this.ContainerName))
        return null;
      string recordingPath = null;
      AzureBlobRecordInfo recordByStorageId = this.dbStoreMan.GetFirstRecordByStorageID(recordingInfo.HistoricalID, false, false);
      if (recordByStorageId.ID > 0L && !string.IsNullOrEmpty(recordByStorageId.DataPath))
      {
        // The record path ends in "/record name/ID", and cutting before the second-to-last slash
        // leaves the recording folder. For "Line1/Press/Run/42" the last slash is before "42" and
        // the earlier one before "Run", giving "Line1/Press".
        int lastSlashIndex = recordByStorageId.DataPath.LastIndexOf('/');
        if (lastSlashIndex > 0)
        {
          int startIndex = recordByStorageId.DataPath.LastIndexOf('/', lastSlashIndex - 1);
          if (startIndex > 0)
            recordingPath = recordByStorageId.DataPath.Substring(0, startIndex);
        }
      }
      // Fallback for a missing record or a path with fewer than three segments. The result, such
      // as "Line1/Press", is then prefixed to give "analyticsdatastorage/Line1/Press".
      if (string.IsNullOrEmpty(recordingPath))
        recordingPath = this.GetRecordingPath(recordingInfo.SystemID, recordingInfo.SystemIDAlias, recordingInfo.Alias, recordingInfo.HistoricalID);
      return new AzureBlobSpecificInfo()
      {
        StoragePath = this.ContainerName + "/" + recordingPath
      };
    }

    /// <summary>
    /// Downloads the symbol blob of the recording's first record into buffer. It throws when the
    /// storage has no record, and the (int) cast limits the buffer to int range.
    /// </summary>
    public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            string path = "";
            var rec = dbStoreMan.GetFirstRecordByStorageID(recordingInfo.HistoricalID, false, false);
            if (rec.ID > 0)
            {
                path = rec.DataPath;
            }
            else
            {
                throw new Exception("No SymbolInfo found.");
            }

            string symInfoPath = null;
            // In the old layout the record folder's parent holds a blob named "symInfo". In the
            // new layout each record folder holds its own Analytics.tas.
            if (rec.OldDataStructure)
            {
                path = path.Substring(0, path.LastIndexOf('/'));
                symInfoPath = path + "/symInfo";
            }
            else
            {
                symInfoPath = path + "/Analytics.tas";
            }
            var blob = analyticsContainer.GetBlobClient(symInfoPath);

            MemoryStream ms = new MemoryStream();
            blob.DownloadTo(ms);
            buffer = new byte[ms.Length];
            // The stream position sits at the end after DownloadTo, so it is rewound before the
            // bytes are copied out.
            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(buffer, 0, (int)ms.Length);
        }

        /// <summary>
        /// Removes the blobs of every record first and the storage entry last, so a failure during
        /// blob deletion leaves the index entry in place.
        /// </summary>
        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            foreach (var rec in dbStoreMan.GetRecords(info.HistoricalID, includeStorageInfo: false, includeLocationInfo: false).ToList())
            {
                DeleteBlobs(rec.DataPath);
            }
            dbStoreMan.DeleteStorage(info.HistoricalID);
        }

        /// <summary>
        /// Deletes a record's blobs and then its index entry, and returns a description of the
        /// deleted record. When the index returns a different ID (record not found), nothing is
        /// deleted and the result is null.
        /// </summary>
        protected override TwinCAT.Analytics.StorageProvider.Info.RecordInfo _DeleteRecord(long recordID)
        {
            AzureBlobRecordInfo record = dbStoreMan.GetRecord(recordID, includeStorageInfo: true, includeLocationInfo: false);
            if (record.ID == recordID)
            {
                DeleteBlobs(record.DataPath);
                dbStoreMan.DeleteRecord(recordID);
                return new RecordInfo(record.ID, record.Alias, false, (uint)record.CycleTime, new HistoricalRecordingInfo(record.Storage.Topic, record.Storage.Layout, record.Storage.SystemID, record.Storage.Alias, record.Storage.StreamType, record.Storage.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, record.Storage.SystemIDAlias, record.Storage.SystemSource, record.Storage.LoggerStreamType), null);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adds data-based cleanup to the base modes. Deletion works per batch, and each blob
        /// covers at most MaxDataDuration seconds.
        /// </summary>
        public override CleanupModeSupport SupportedModes => base.SupportedModes | CleanupModeSupport.DataBased;

        public override CleanupDeleteGranularity DeleteGranularity => CleanupDeleteGranularity.Batch;

        public override int MaxBlobDurationSeconds => this.MaxDataDuration;

        /// <summary>
        /// Probe that creates the test container and uploads a small CSV to the test blob. Return
        /// codes: 0 uploaded, 2 not completed, 1 exception, 3 cancelled. Each outcome is also
        /// reported as a status message.
        /// </summary>
        public override async Task<int> CanWrite(CancellationToken cancellationToken = default)
        {
            TestTimeStamp = DateTime.Now.ToFileTime();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var client = new BlobContainerClient(ConnectionString, this.TestContainerName);

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Creating Client if not exists");
                cancellationToken.ThrowIfCancellationRequested();
                // The token is passed to container creation and checked again between the later
                // steps.
                Task task = client.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
                await task;
                cancellationToken.ThrowIfCancellationRequested();

                if (!task.IsCompletedSuccessfully) return 2;

                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Getting the blobclient");
                var blobClient = client.GetBlobClient(this.TestBlobName);

                cancellationToken.ThrowIfCancellationRequested();
                var sb = new StringBuilder();
                sb.AppendLine("Id,Timestamp,Value");
                sb.AppendLine($"1,{TestTimeStamp},32");
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString())))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to upload test data: " + sb.ToString());
                    // The upload receives no token, so cancellation is only seen at the checks
                    // before it. overwrite:true lets the probe run again over an earlier test
                    // blob.
                    Task taskUpload = blobClient.UploadAsync(ms, overwrite: true);
                    await taskUpload;
                    if (taskUpload.IsCompletedSuccessfully)
                    {

                        return 0;
                    }
                    else
                    {
                        return 2;
                    }


                }
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                return 3;
            }
            catch (Exception ex)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Reads back the test blob that CanWrite left. Return codes: 0 content read, 2 empty or
        /// whitespace content, 1 any exception including a missing blob, 3 cancelled.
        /// </summary>
        public override async Task<int> CanRead(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var serviceClient = new BlobContainerClient(ConnectionString, this.TestContainerName);
                var blobClient = serviceClient.GetBlobClient(this.TestBlobName);

                cancellationToken.ThrowIfCancellationRequested();
                // ExistsAsync and DownloadAsync receive no token, so cancellation is only checked
                // between the steps.
                bool exists = await blobClient.ExistsAsync();
                if (!exists)
                    throw new FileNotFoundException($"Blob {this.TestBlobName} not found.");

                cancellationToken.ThrowIfCancellationRequested();
                var resp = await blobClient.DownloadAsync();
                using (var sr = new StreamReader(resp.Value.Content, Encoding.UTF8))
                {
                    var result = await sr.ReadToEndAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(result)) return 2;
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Received data: " + result);
                    return 0;
                }
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                return 3;
            }
            catch (Exception ex)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                return 1;
            }

        }

        /// <summary>
        /// Deletes the test blob and returns 0 only if it existed and was removed. A missing blob
        /// or an error gives 1 and cancellation gives 3, so calling it before CanWrite yields 1.
        /// </summary>
        public override async Task<int> CanDelete(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Creating ContainerClient");
                var serviceClient = new BlobContainerClient(ConnectionString, this.TestContainerName);

                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Getting BlobClient");
                var blobClient = serviceClient.GetBlobClient(this.TestBlobName);

                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to delete blobclient");
                var resp = await blobClient.DeleteIfExistsAsync(cancellationToken: cancellationToken);
                return resp.Value ? 0 : 1;
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                return 3;
            }
            catch (Exception ex)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Builds a RecordInfo and widens its time range from the blobs under the record's path. If
        /// the listing succeeds but finds no data file, the record is removed from the index, a
        /// store change is raised and null is returned. If the listing throws, the result is null
        /// and the index is left as it is.
        /// </summary>
        private RecordInfo CreateRecord(AzureBlobRecordInfo recInfo, HistoricalRecordingInfo storageInfo)
        {

            RecordInfo info = null;
            bool containsDataFile = false;
            bool listingFailed = false;
            try
            {
                info = new RecordInfo(recInfo.ID, recInfo.Alias, false, (uint)recInfo.CycleTime, storageInfo, recInfo.Location);

                // The trailing slash keeps record 4 from also listing blobs of record 42. Metadata
                // is requested because the timestamps are stored there.
                foreach (var item in analyticsContainer.GetBlobs(BlobTraits.Metadata, BlobStates.None, recInfo.DataPath.EndsWith("/") ? recInfo.DataPath : recInfo.DataPath + "/"))
                {

                    // In the old layout any blob counts as data. In the new layout only the
                    // Analytics.tas marker does.
                    if (recInfo.OldDataStructure || (!recInfo.OldDataStructure && item.Name.EndsWith(".tas")))
                    {
                        containsDataFile = true;
                    }

                    // Old-layout data blobs are named "data<n>" in the last segment of the name.
                    if (item.Name.Substring(item.Name.LastIndexOf('/') + 1).StartsWith("data") || item.Name.EndsWith(".tay"))
                    {

                        // Sentinel values for missing metadata. They map to start 0 and end -1
                        // below.
                        string timestampStart = "notStarted";
                        string timestampEnd = "notStopped";

                        if (item.Metadata.ContainsKey("StartTimestamp"))
                        {
                            timestampStart = item.Metadata["StartTimestamp"];
                        }
                        if (item.Metadata.ContainsKey("EndTimestamp"))
                        {
                            timestampEnd = item.Metadata["EndTimestamp"];
                        }

                        long start = 0;
                        long end = -1;
                        if (timestampStart != "notStarted")
                        {
                            start = Int64.Parse(timestampStart);
                        }
                        // An EndTimestamp of "0" is treated like a missing one and leaves end at
                        // -1, which covers a blob that is still being written.
                        if (timestampEnd != "notStopped" && timestampEnd != "0")
                        {
                            end = Int64.Parse(timestampEnd);
                        }
                        // The third argument is true when this blob starts before the current
                        // start, so the record's start can move earlier as blobs are visited in
                        // listing order.
                        info.UpdateTimestamps(start, end, info.StartTimestampTicks > start);

                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"TwinCAT Analytics Storage Provider Create Record: {ex.Message}", ex.StackTrace);
                info = null;
                listingFailed = true;
            }

            // Deletion happens only after a listing that succeeded, so a transient listing error
            // never removes a record. Under BrowseRecords several threads may call DeleteRecord at
            // the same time.
            if (!containsDataFile && !listingFailed)
            {
                info = null;
                dbStoreMan.DeleteRecord(recInfo.ID);
                LogInfo($"Record {recInfo.Alias} [{recInfo.ID}] for GetHistoricalSream does not exist.\n Successfully deleted it from available Stream List.");
                OnStoreChanges(storageInfo);
            }
            return info;
        }

        /// <summary>
        /// Deletes the blobs directly inside the folder named by prefix. The "/" delimiter turns
        /// deeper folders into prefixes, which this loop skips. The trailing slash stops "x/4" from
        /// also matching "x/42/...".
        /// </summary>
        private void DeleteBlobs(string prefix)
        {
            foreach (var item in analyticsContainer.GetBlobsByHierarchy(delimiter: "/", prefix: prefix.EndsWith("/") ? prefix : prefix + "/"))
            {
                if (item.IsBlob)
                {
                    var fileClient = analyticsContainer.GetBlobClient(item.Blob.Name);
                    fileClient?.DeleteIfExists();
                }
            }
        }

        /// <summary>
        /// Root is the system ID alias when set, otherwise the system ID. Both root and alias are
        /// sanitised, and the alias gets a suffix when the base class reports that another
        /// recording maps to the same sanitised folder. Warnings are logged only when logWarning is
        /// true, as for new items.
        /// </summary>
        private string GetRecordingPath(string systemID, string systemIDAlias, string alias, long historicalID, bool logWarning = false)
        {
            var pathRootPart = !string.IsNullOrEmpty(systemIDAlias) ? systemIDAlias : systemID;
            AliasNameValidator.TrySanitizePathSegment(pathRootPart, out string sanitizedPathRootPart);
            AliasNameValidator.TrySanitizePathSegment(alias, out string sanitizedAlias);

            var originalFolderKey = $"{pathRootPart}/{alias}";
            var sanitizedFolderKey = $"{sanitizedPathRootPart}/{sanitizedAlias}";
            int disambiguationIndex = GetPathDisambiguationIndex(historicalID, originalFolderKey, sanitizedFolderKey, BuildOriginalFolderKey, BuildSanitizedFolderKey);
            sanitizedAlias = ApplyDisambiguationSuffix(sanitizedAlias, disambiguationIndex);

            if (logWarning)
            {
                if (!string.Equals(sanitizedPathRootPart, pathRootPart, StringComparison.Ordinal))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("system ID alias", pathRootPart, sanitizedPathRootPart));
                }

                if (!string.Equals(sanitizedAlias, alias, StringComparison.Ordinal))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("recording alias", alias, sanitizedAlias));
                }
            }

            return $"{sanitizedPathRootPart}/{sanitizedAlias}";
        }

        /// <summary>
        /// Re-adds one rediscovered record to the index. It finds or creates the storage using the
        /// auto ID from metadata and adds the record with its existing blob path and layout flag.
        /// It writes no blobs, and callers ignore the returned record ID.
        /// </summary>
        private long InitializeRescanStorage(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc streamDesc, string recordPath, int autoID, bool oldStructure)
        {
            long storageID = dbStoreMan.FindStorage(topic, streamDesc.SystemID.ToString(), streamDesc.Layout.ToString(), streamDesc.DataSize, alias, deviceDesc?.SystemIDAlias, streamDesc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream, streamDesc.StreamType, autoID, streamDesc.Source);

            long locationID = 0;
            if (deviceDesc?.Location != null)
            {
                if (!String.IsNullOrEmpty(deviceDesc.Location.Address) || deviceDesc.Location.DD_Latitude != 0 && deviceDesc.Location.DD_Longitude != 0)
                {
                    locationID = dbStoreMan.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                }
            }
            return dbStoreMan.AddRecord(recordPath, recordName, (long)streamDesc.CycleTime, streamDesc.DataSize, storageID, streamDesc.UtcTimeOffs, locationID, oldDataStructure: oldStructure);
        }

        /// <summary>
        /// Rebuilds the index from the container. Each recording found by Rescan_Browse is combined
        /// with each record found under it into device and stream descriptors, which are passed to
        /// InitializeRescanStorage. Pending store changes are then reset.
        /// </summary>
        private void RescanStore()
        {
            LogDebug("TwinCAT Analytics Storage Provider Rescan Store...", "");
            foreach (RecordingScanInfo storageInfo in Rescan_Browse())
            {
                foreach (RecordingScanRecordInfo record in Rescan_BrowseRecords(storageInfo))
                    {
                        TcIoTDevice_Desc deviceDesc = new TcIoTDevice_Desc();
                        if (storageInfo.LocationValid)
                        {
                            deviceDesc.Location = new GeoData()
                            {
                                Address = storageInfo.Address,
                                Latitude = storageInfo.Latitude,
                                Longitude = storageInfo.Longitude
                            };
                        }
                        deviceDesc.SystemIDAlias = storageInfo.SystemIDAlias;

                        TcIoTStream_Desc desc = new TcIoTStream_Desc();
                        // SystemID and Layout metadata must be present and valid, or Guid.Parse
                        // throws out of the rescan.
                        desc.SystemID = Guid.Parse(storageInfo.SystemID);
                        desc.Layout = Guid.Parse(storageInfo.Layout);
                        desc.DataSize = storageInfo.DataSize;
                        desc.CycleTime = storageInfo.CycleTime;
                        desc.UtcTimeOffs = storageInfo.UtcTimeOffs;
                        desc.IsEvtBsdStream = storageInfo.StreamType == HistoricalRecordingInfo.RecordingStreamType.EventbasedStream;
                        desc.StreamType = storageInfo.LoggerStreamType;

                        string path = storageInfo.DataStorePath;
                        if (storageInfo.OldStructure)
                        {
                            // Old-layout records live in "record<ID>" subfolders, so ID 7 gives
                            // ".../record7". New-layout paths already point at the record folder.
                            path = $"{storageInfo.DataStorePath}/record{record.ID}";
                        }

                        // A record name stored in the recording's metadata wins. Otherwise the
                        // name found while browsing the records is used.
                        string tmpRecord = string.IsNullOrEmpty(storageInfo.RecordName) ? record.Name : storageInfo.RecordName;

                        InitializeRescanStorage(storageInfo.Topic, storageInfo.RecordingAlias, tmpRecord, deviceDesc, desc, path, storageInfo.RecordAutoID, storageInfo.OldStructure);
                    }
            }
            ResetAllStoreChanges();
            LogDebug("TwinCAT Analytics Storage Provider Rescan Store...Done", "");
        }
        /// <summary>
        /// Values read from one description blob's metadata. Strings stay null when their key is
        /// missing.
        /// </summary>
        struct RecordingScanInfo
        {
            public string Topic;
            public string SystemID;
            public string Layout;
            public string RecordingAlias;
            public string RecordName;

            /// <summary>
            /// True when an address is present or both coordinate strings are non-empty, the same
            /// rule the write path applies to the decimal values.
            /// </summary>
            public bool LocationValid => !string.IsNullOrEmpty(Address) || !string.IsNullOrEmpty(Longitude) && !string.IsNullOrEmpty(Latitude);

            public uint CycleTime;
            public uint DataSize;
            public double UtcTimeOffs;
            public string Address;
            public string Longitude;
            public string Latitude;
            public string SystemIDAlias;
            public int RecordAutoID;
            public string DataStorePath;
            public bool OldStructure;
            public HistoricalRecordingInfo.RecordingStreamType StreamType;
            public string LoggerStreamType;
        }
        /// <summary>
        /// One rediscovered record. ID is 0 unless an old-layout folder name holds a number.
        /// </summary>
        struct RecordingScanRecordInfo
        {
            public int ID;
            public string Name;
        }

        /// <summary>
        /// Walks every top-level folder of the container with _Browse. On any exception the error
        /// is logged and an empty list is returned, so recordings gathered before the failure are
        /// dropped.
        /// </summary>
        IEnumerable<RecordingScanInfo> Rescan_Browse()
        {
            List<RecordingScanInfo> recordingInfo = new List<RecordingScanInfo>();
            try
            {
                foreach (var item in analyticsContainer.GetBlobsByHierarchy(delimiter: "/"))
                {

                    if (item.IsPrefix)
                    {

                        this._Browse(item.Prefix, ref recordingInfo);
                    }
                }
                return recordingInfo;
            }
            catch (Exception ex)
            {
                LogError(ex.Message, "");
                return new List<RecordingScanInfo>();

            }

        }

        /// <summary>
        /// Depth-first walk of the folder given by prefix. At the first symInfo or Analytics.tad
        /// blob it fills one RecordingScanInfo from the metadata and returns, so the rest of that
        /// folder's listing is not walked.
        /// </summary>
        void _Browse(string prefix, ref List<RecordingScanInfo> infos)
        {
            foreach (var item in analyticsContainer.GetBlobsByHierarchy(BlobTraits.Metadata, BlobStates.None, delimiter: "/", prefix))
            {

                if (item.IsPrefix)
                {
                    this._Browse(item.Prefix, ref infos);
                }
                else if (item.IsBlob)
                {
                    var blobitem = item.Blob;

                    if (blobitem.Name.EndsWith("/symInfo") || blobitem.Name.EndsWith("/Analytics.tad"))
                    {
                        RecordingScanInfo info = new RecordingScanInfo();
                        if (blobitem.Metadata.ContainsKey("topic"))
                        {
                            info.Topic = blobitem.Metadata["topic"];
                        }
                        else
                        {
                            // Blobs without a "topic" key build the topic from stackID and
                            // streamID with any trailing slash of stackID removed. If either key
                            // is missing, the lookup throws and ends the rescan listing.
                            info.Topic = blobitem.Metadata["stackID"].TrimEnd('/') + "/" + blobitem.Metadata["streamID"];
                        }


                        if (blobitem.Metadata.ContainsKey("systemID"))
                        {
                            info.SystemID = blobitem.Metadata["systemID"];
                        }

                        if (blobitem.Metadata.ContainsKey("layout"))
                        {
                            info.Layout = blobitem.Metadata["layout"];
                        }

                        if (blobitem.Metadata.ContainsKey("alias"))
                        {
                            info.RecordingAlias = blobitem.Metadata["alias"];
                        }

                        // Checked after "alias", so the newer "recordingAlias" key wins when both
                        // are present.
                        if (blobitem.Metadata.ContainsKey("recordingAlias"))
                        {
                            info.RecordingAlias = blobitem.Metadata["recordingAlias"];
                        }

                        if (blobitem.Metadata.ContainsKey("recordAlias"))
                        {
                            info.RecordName = blobitem.Metadata["recordAlias"];
                        }
                        if (blobitem.Metadata.ContainsKey("cycleTime"))
                        {
                            info.CycleTime = uint.Parse(blobitem.Metadata["cycleTime"]);
                        }
                        if (blobitem.Metadata.ContainsKey("dataSize"))
                        {
                            info.DataSize = uint.Parse(blobitem.Metadata["dataSize"]);
                        }
                        if (blobitem.Metadata.ContainsKey("utcTimeOffs"))
                        {
                            info.UtcTimeOffs = double.Parse(blobitem.Metadata["utcTimeOffs"]);
                        }
                        if (blobitem.Metadata.ContainsKey("recordAutoID"))
                        {
                            info.RecordAutoID = int.Parse(blobitem.Metadata["recordAutoID"]);
                        }
                        if (blobitem.Metadata.ContainsKey("systemIDAlias"))
                        {
                            info.SystemIDAlias = blobitem.Metadata["systemIDAlias"];
                        }
                        // A missing or unparsable streamType falls back to the enum default.
                        if (blobitem.Metadata.ContainsKey("streamType"))
                        {
                            if (Enum.TryParse(blobitem.Metadata["streamType"], out HistoricalRecordingInfo.RecordingStreamType rtype))
                            {
                                info.StreamType = rtype;
                            }
                            else
                            {
                                info.StreamType = default(HistoricalRecordingInfo.RecordingStreamType);
                            }
                        }
                        else
                        {
                            info.StreamType = default(HistoricalRecordingInfo.RecordingStreamType);
                        }
                        if (blobitem.Metadata.ContainsKey("loggerStreamType"))
                        {
                            info.LoggerStreamType = blobitem.Metadata["loggerStreamType"];
                        }

                        if (blobitem.Metadata.ContainsKey("address"))
                        {
                            info.Address = blobitem.Metadata["address"];
                        }
                        if (blobitem.Metadata.ContainsKey("longitude"))
                        {
                            info.Longitude = blobitem.Metadata["longitude"];
                        }
                        if (blobitem.Metadata.ContainsKey("latitude"))
                        {
                            info.Latitude = blobitem.Metadata["latitude"];
                        }


                        // The folder holding the description blob.
                        // "Line1/Press/Run/42/Analytics.tad" gives "Line1/Press/Run/42". A blob
                        // named symInfo marks the old layout.
                        info.DataStorePath = blobitem.Name.Substring(0, blobitem.Name.LastIndexOf('/'));
                        info.OldStructure = blobitem.Name.EndsWith("/symInfo");
                        infos.Add(info);
                        return;
                    }

                }
            }
        }
        /// <summary>
        /// Finds the records under a rediscovered recording. recInfo is one struct that is reused,
        /// and each yield returns a copy of it.
        /// </summary>
        IEnumerable<RecordingScanRecordInfo> Rescan_BrowseRecords(RecordingScanInfo info)
        {
            RecordingScanRecordInfo recInfo = new RecordingScanRecordInfo();

            string path = info.DataStorePath;
            if (!path.EndsWith("/"))
            {

                path = path + "/";
            }

            if (info.OldStructure)
            {
                foreach (var item in analyticsContainer.GetBlobsByHierarchy(delimiter: "/", prefix: path.ToLower()))
                {
                    if (item.IsPrefix)
                    {
                        // The record name is the folder's last segment. Removing "RECORD" from its
                        // upper-case form lets "record7" parse to ID 7.
                        recInfo.Name = item.Prefix.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Last();

                        if (int.TryParse(recInfo.Name.ToUpper().Replace("RECORD", ""), out var result))
                        {
                            recInfo.ID = result;
                        }

                        foreach (var innerItem in analyticsContainer.GetBlobsByHierarchy(BlobTraits.Metadata, BlobStates.None, delimiter: "/", item.Prefix))
                        {
                            if (innerItem.IsBlob)
                            {

                                var blobitem = innerItem.Blob;
                                string alias = "";
                                // An "Alias" metadata value on any blob in the record folder
                                // replaces the folder name, and the first one found ends the inner
                                // loop.
                                if (blobitem.Metadata.ContainsKey("Alias"))
                                {
                                    alias = blobitem.Metadata["Alias"];
                                    recInfo.Name = alias;
                                    break;
                                }
                            }
                        }
                        yield return recInfo;
                    }


                }
            }
            else
            {
                // The new layout has one record per folder, so exactly one item is yielded. Its
                // name is "Record" unless the first .tay file name holds '#', in which case the
                // text after the last '#' without ".tay" is used: "x#Run.tay" gives "Run".
                foreach (var item in analyticsContainer.GetBlobsByHierarchy(delimiter: "/", prefix: path))
                {
                    if (item.IsBlob && item.Blob.Name.EndsWith(".tay"))
                    {
                        recInfo.Name = "Record";
                        string recordFile = item.Blob.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Last();
                        if (recordFile.Contains("#"))
                        {
                            recordFile = recordFile.Split(new char[] { '#' }).Last();
                            recInfo.Name = recordFile.Replace(".tay", "");
                        }

                        break;
                    }
                }

                yield return recInfo;

            }
        }
        /// <summary>
        /// Makes text fit blob metadata. German umlauts and ß are spelled out, FormD splits other
        /// accented letters into a base letter plus a combining mark, and every remaining non-ASCII
        /// run is removed. "Müller Café" becomes "Mueller Cafe". A null input throws at the first
        /// Replace.
        /// </summary>
        private static string ConvertToAscii(string input)
        {
            input = input.Replace("ä", "ae")
                            .Replace("ö", "oe")
                            .Replace("ü", "ue")
                            .Replace("ß", "ss")
                            .Replace("Ä", "Ae")
                            .Replace("Ö", "Oe")
                            .Replace("Ü", "Ue");
            string normalizedString = input.Normalize(NormalizationForm.FormD);
            Regex regex = new Regex("[^\\u0000-\\u007F]+");
            return regex.Replace(normalizedString, "");
        }
    }
}
