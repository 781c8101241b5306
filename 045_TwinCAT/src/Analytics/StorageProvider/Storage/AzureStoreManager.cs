using Azure.Storage.Blobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.StorageManager;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using System.Security.Cryptography;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Keeps the local SQLite catalogue of recordings in blob storage in three tables: storages,
    /// their records, and locations.
    /// </summary>
    public class AzureStoreManager : SQLiteStoreManager
    {
        /// <summary>
        /// The name of the table containing the runtime information about the storage
        /// </summary>
        const string TableStorage = "tbl_Storage";
        /// <summary>
        /// The name of the table containing the runtime information about the recordings
        /// </summary>
        const string TableStorageRec = "tbl_StorageRecord";
        /// <summary>
        /// The name of the table containing the runtime information about the locations
        /// </summary>
        const string TableLocation = "tbl_Location";

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="storagename">Name of the storage to load it's store manager database</param>
        /// <param name="storePath">Base path in which the store manager database is located</param>
        public AzureStoreManager(string storagename, string storePath)
            : base("AzureBlob_" + storagename + "_DataManagement", Path.Combine(storePath, "AzureBlobStorages"))
        {
            //Check is a rescan is needed for the store manager
            StoreRescan = !this.DatabaseExists;

            // Connect to the database
            Connect();
        }

        /// <summary>
        /// Indication if the store book needs a rescan of it's directory to recover registered data which was lost
        /// </summary>
        public bool StoreRescan { get; internal set; }


        /// <summary>
        /// Overrided Connect method to open the database
        /// </summary>
        public override void Connect()
        {
            base.Connect();
        }

        /// <summary>
        /// Overrided Disconnect method to close the database
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
        }


        /// <summary>
        /// Add a new storage record to the file database
        /// </summary>
        /// <param name="topic">The name of the record</param>
        /// <param name="systemID">The id of the device</param>
        /// <param name="layout">The id of the layout</param>
        /// <param name="datasize">The data size in bytes of the data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="systemIDAlias">The alias of the device if available (otherwise same as systemID)</param>
        /// <param name="recAutoID">The current numeric value of the auto increment id</param>
        /// <param name="source">The system source of the recording</param>
        /// <returns>The ID of the created record</returns>
        public long AddStorage(string topic, Guid systemID, Guid layout, long datasize, string alias, string systemIDAlias, HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, int recAutoID = 1, string source = "")
        {
            return AddStorage(topic, systemID.ToString(), layout.ToString(), datasize, alias, systemIDAlias, streamType, loggerStreamType, recAutoID, source);
        }

        /// <summary>
        /// Add a new storage record to the file database
        /// </summary>
        /// <param name="topic">The name of the record</param>
        /// <param name="systemID">The id of the device</param>
        /// <param name="layout">The id of the layout</param>
        /// <param name="datasize">The data size in bytes of the data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="systemIDAlias">The alias of the device if available (otherwise same as systemID)</param>
        /// <param name="recAutoID">The current numeric value of the auto increment id</param>
        /// <param name="source">The system source of the recording</param>
        /// <returns></returns>
        public long AddStorage(string topic, string systemID, string layout, long datasize, string alias, string systemIDAlias, HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, int recAutoID = 1, string source = "")
        {
            // Null source and logger stream type are stored as empty strings so later lookups
            // comparing against '' match them.
            return Insert(TableStorage, new List<(string, supportedTypes, object)>{
                ("SystemID", supportedTypes._string, systemID),
                ("Layout", supportedTypes._string, layout),
                ("Alias", supportedTypes._string, alias),
                ("Topic", supportedTypes._string, topic),
                ("DataSize", supportedTypes._long, datasize),
                ("SystemIDAlias", supportedTypes._string, systemIDAlias),
                ("SystemSource", supportedTypes._string, source ?? ""),
                ("RecordAutoID", supportedTypes._long, (long)recAutoID),
                ("StreamType", supportedTypes._long, (long)streamType),
                ("LoggerStreamType", supportedTypes._string, loggerStreamType ?? "")
            });
        }

        /// <summary>
        /// Add a new storage record to the file database and return the result in an extra object
        /// </summary>
        /// <param name="topic">The name of the record</param>
        /// <param name="systemID">The id of the device</param>
        /// <param name="layout">The id of the layout</param>
        /// <param name="datasize">The data size in bytes of the data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="systemIDAlias">The alias of the device if available (otherwise same as systemID)</param>
        /// <param name="recAutoID">The current numeric value of the auto increment id</param>
        /// <param name="storage">the returned storage info object</param>
        /// <param name="source">The system source of the recording</param>
        public void AddStorage(string topic, string systemID, string layout, long datasize, string alias, string systemIDAlias, int recAutoID, HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, out AzureBlobStorageInfo storage, string source = "")
        {
            var storeID = AddStorage(topic, systemID, layout, datasize, alias, systemIDAlias, streamType, loggerStreamType, recAutoID, source);
            // Reads the inserted row back so the caller gets the values as stored, including
            // defaults.
            storage = GetStorage(storeID);
        }

        /// <summary>
        /// Add a new location info record to the file database
        /// </summary>
        /// <param name="address">The address's name</param>
        /// <param name="latitude">The latitude of the address</param>
        /// <param name="longitude">The longitude of the address</param>
        /// <returns></returns>
        public long AddLocation(string address, double latitude = 0.0, double longitude = 0.0)
        {
            return Insert(TableLocation, new List<(string, supportedTypes, object)>{
                ("Latitude", supportedTypes._double, latitude),
                ("Longitude", supportedTypes._double, longitude),
                ("Address", supportedTypes._string, address)
            });
        }

        /// <summary>
        /// Add a new location info record to the file database
        /// </summary>
        /// <param name="address">The address's name</param>
        /// <param name="latitude">The latitude of the address</param>
        /// <param name="longitude">The longitude of the address</param>
        /// <param name="location">The corresponding location info object</param>
        public void AddLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            var locationID = AddLocation(address, latitude, longitude);
            // Reads back the inserted location row by its new ID.
            location = GetLocation(locationID);
        }

        /// <summary>
        /// Add a new data record to the file database
        /// </summary>
        /// <param name="dataPath">Full access path of the recorded data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="cycleTime">The cycle time in ns if given during the request</param>
        /// <param name="dataSize">The current data size in bytes of the complete</param>
        /// <param name="storageID">The ID of the store link</param>
        /// <param name="utcOffset">The has and minute difference of the machine's clock to GMT in hours</param>
        /// <param name="locationID">The ID of the location delivered</param>
        /// <param name="oldDataStructure">flagged is the old data structure has to be used during requests</param>
        /// <returns></returns>
        public long AddRecord(string dataPath, string alias, long cycleTime, long dataSize, long storageID, double utcOffset = 0.0, long locationID = 0, bool oldDataStructure = false)
        {
            // The flag is stored as 0 or 1 in an integer column.
            return Insert(TableStorageRec, new List<(string, supportedTypes, object)>
            {
                ("Path", supportedTypes._string, dataPath),
                ("Alias", supportedTypes._string, alias),
                ("CycleTime", supportedTypes._long, cycleTime),
                ("UTC_Offset", supportedTypes._double, utcOffset),
                ("StorageID", supportedTypes._long, storageID),
                ("LocationID", supportedTypes._long, locationID),
                ("OldDataStructure", supportedTypes._long, oldDataStructure ? 1 : 0)
            });
        }

        /// <summary>
        /// Find the record ID of a certain device data entry
        /// </summary>
        /// <param name="topic">The name of the record</param>
        /// <param name="systemID">The id of the device</param>
        /// <param name="layout">The id of the layout</param>
        /// <param name="datasize">The data size in bytes of the data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="systemIDAlias">The alias of the device if available (otherwise same as systemID)</param>
        /// <param name="recAutoID">The current numeric value of the auto increment id</param>
        /// <param name="source">The system source of the recording</param>
        /// <returns></returns>
        public long FindStorage(string topic, Guid systemID, Guid layout, long datasize, string alias = null, string? systemIDAlias = null, HistoricalRecordingInfo.RecordingStreamType streamType = HistoricalRecordingInfo.RecordingStreamType.Unknown, string loggerStreamType = "", int recAutoID = 1, string source = "")
        {
            return FindStorage(topic, systemID.ToString(), layout.ToString(), datasize, alias, systemIDAlias, streamType, loggerStreamType, recAutoID, source);
        }

        /// <summary>
        /// Find the record ID of a certain device data entry
        /// </summary>
        /// <param name="topic">The name of the record</param>
        /// <param name="systemID">The id of the device</param>
        /// <param name="layout">The id of the layout</param>
        /// <param name="datasize">The data size in bytes of the data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="systemIDAlias">The alias of the device if available (otherwise same as systemID)</param>
        /// <param name="recAutoID">The current numeric value of the auto increment id</param>
        /// <param name="source">The system source of the recording</param>
        /// <returns></returns>
        public long FindStorage(string topic, string systemID, string layout, long datasize, string alias = null, string? systemIDAlias = null, HistoricalRecordingInfo.RecordingStreamType streamType = HistoricalRecordingInfo.RecordingStreamType.Unknown, string loggerStreamType = "", int recAutoID = 1, string source = "")
        {
            return FindStorage(topic, systemID, layout, datasize, out bool wasCreated, alias, systemIDAlias, streamType, loggerStreamType, recAutoID, source);
        }

        /// <summary>
        /// Find the record ID of a certain device data entry
        /// </summary>
        /// <param name="topic">The name of the record</param>
        /// <param name="systemID">The id of the device</param>
        /// <param name="layout">The id of the layout</param>
        /// <param name="datasize">The data size in bytes of the data</param>
        /// <param name="alias">The alias if given during the request</param>
        /// <param name="systemIDAlias">The alias of the device if available (otherwise same as systemID)</param>
        /// <param name="recAutoID">The current numeric value of the auto increment id</param>
        /// <param name="source">The system source of the recording</param>
        /// <returns></returns>
        public long FindStorage(string topic, string systemID, string layout, long datasize, out bool wasCreated, string alias = null, string? systemIDAlias = null, HistoricalRecordingInfo.RecordingStreamType streamType = HistoricalRecordingInfo.RecordingStreamType.Unknown, string loggerStreamType = "", int recAutoID = 1, string source = "")
        {
            wasCreated = false;
            long storeID = 0;
            try
            {
                var parameters = new List<(string name, supportedTypes type, object value)> {
                    ("@systemID", supportedTypes._string, systemID),
                    ("@layout", supportedTypes._string, layout),
                    ("@topic", supportedTypes._string, topic),
                    ("@datasize", supportedTypes._long, datasize),
                    ("@streamType", supportedTypes._long, (long)streamType)
                };
                var select = $"SystemID = @systemID AND Layout = @layout AND Topic = @topic AND DataSize = @datasize AND StreamType = @streamType";
                // SystemIDAlias and Alias narrow the key only when non-empty; a null or empty
                // value matches rows with any alias.
                if (!string.IsNullOrEmpty(systemIDAlias))
                {
                    select += $" AND SystemIDAlias = @systemIDAlias";
                    parameters.Add(("@systemIDAlias", supportedTypes._string, systemIDAlias));
                }
                if (!string.IsNullOrEmpty(alias))
                {
                    select += $" AND Alias = @alias";
                    parameters.Add(("@alias", supportedTypes._string, alias));
                }

                // Provision: also consider SystemSource when available (recorder-level uniqueness)
                var selectWithSource = select;
                // A copy is taken so the fallback query below can run with the key that excludes
                // SystemSource.
                var parametersWithSource = new List<(string name, supportedTypes type, object value)>(parameters);
                if (!string.IsNullOrEmpty(source))
                {
                    selectWithSource += $" AND SystemSource = @source";
                    parametersWithSource.Add(("@source", supportedTypes._string, source));
                }

                // First lookup includes SystemSource when a source is given, so two recorders
                // writing the same device, layout, topic, size and stream type get separate rows;
                // with an empty source the key ignores SystemSource entirely.
                storeID = Select_Int64("SELECT ID FROM tbl_Storage WHERE " + selectWithSource, 0, parametersWithSource.ToArray());
                // When no row carries this source, a row with the same key but no source yet is
                // reused and claimed, so rows written before SystemSource existed are not
                // duplicated.
                if (storeID <= 0 && !string.IsNullOrEmpty(source))
                {
                    // Backward/forward compatibility: try to find an existing recording that matches the key
                    // and has no source yet. Then attach the new source.
                    storeID = Select_Int64($"SELECT ID FROM {TableStorage} WHERE {select} AND (SystemSource IS NULL OR SystemSource = '')", 0, parameters.ToArray());
                    if (storeID > 0)
                    {
                        // The update only writes when SystemSource is still null or empty, so a
                        // row already claimed by another source is never overwritten here.
                        UpdateSystemSourceIfEmpty(storeID, source);
                    }
                }
            }
            catch
            {
                // ignored - storeID will remain 0
            }
            // Any failure in the lookups leaves storeID at 0 and falls through to inserting a new
            // row, so a query error results in a new storage entry rather than an exception.
            if (storeID <= 0)
            {
                storeID = AddStorage(topic, systemID, layout, datasize, alias, systemIDAlias, streamType, loggerStreamType, recAutoID, source);
                // wasCreated is true only when the insert returned a positive ID; an existing
                // match leaves it false.
                wasCreated = storeID > 0;
            }
            return storeID;
        }

        private void UpdateSystemSourceIfEmpty(long storeID, string source)
        {
            try
            {
                // The empty check inside the WHERE clause keeps a source attached first from being
                // replaced by a later caller.
                Execute($"UPDATE tbl_Storage SET SystemSource = @source WHERE ID = @id AND (SystemSource IS NULL OR SystemSource = '')",
                    ("@source", supportedTypes._string, source),
                    ("@id", supportedTypes._long, storeID));
            }
            catch
            {
                // ignored
            }
        }

        private void UpdateSystemIDAliasIfDifferent(long storeID, string systemIDAlias)
        {
            try
            {
                // The inequality check skips the write when the alias already matches.
                Execute($"UPDATE tbl_Storage SET SystemIDAlias = @systemIDAlias WHERE ID = @id AND (SystemIDAlias IS NULL OR SystemIDAlias <> @systemIDAlias)",
                    ("@systemIDAlias", supportedTypes._string, systemIDAlias),
                    ("@id", supportedTypes._long, storeID));
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Updates runtime identity aliases and location associations for an existing recording/record pair.
        /// </summary>
        /// <param name="recordingID">
        /// Recording database identifier of the row in tbl_Storage that receives the runtime metadata updates.
        /// </param>
        /// <param name="recordID">
        /// Record database identifier of the row in tbl_StorageRecord that receives the location link.
        /// </param>
        /// <param name="systemIDAlias">
        /// Runtime device alias extracted from the opened recording store.
        /// Empty values keep the existing alias.
        /// </param>
        /// <param name="locationInfo">
        /// Runtime location information extracted from nested file or memory storages.
        /// </param>
        public override void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
        {
            // Non-positive IDs mean no stored recording or record exists, so nothing is updated.
            if (recordingID <= 0 || recordID <= 0)
            {
                return;
            }

            // Blank or whitespace aliases keep the stored alias, as documented.
            if (!string.IsNullOrWhiteSpace(systemIDAlias))
            {
                UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);
            }

            if (locationInfo == null)
            {
                return;
            }

            // FindLocation inserts the location when no exact match exists, so this lookup may add
            // a row to tbl_Location.
            long locationID = FindLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude);
            if (locationID <= 0)
            {
                return;
            }

            try
            {
                // Only links the record to the location when the link is missing or different.
                Execute($"UPDATE tbl_StorageRecord SET LocationID = @locationID WHERE ID = @recordID AND (LocationID IS NULL OR LocationID <> @locationID)",
                    ("@locationID", supportedTypes._long, locationID),
                    ("@recordID", supportedTypes._long, recordID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Find the ID of a certain location entry by it's address and coordinates
        /// </summary>
        /// <param name="address">The address's name</param>
        /// <param name="latitude">The latitude of the address</param>
        /// <param name="longitude">The longitude of the address</param>
        /// <returns></returns>
        public long FindLocation(string address, double latitude = 0.0, double longitude = 0.0)
        {
            long locationId = 0;
            try
            {
                // Latitude and longitude are compared with exact floating point equality, so
                // coordinates differing in the last bit create a separate location row.
                locationId = Select_Int64($"SELECT ID FROM tbl_Location WHERE Address = @address AND Latitude = @latitude AND Longitude = @longitude", 0,
                    ("@address", supportedTypes._string, address ?? ""),
                    ("@latitude", supportedTypes._double, latitude),
                    ("@longitude", supportedTypes._double, longitude));
            }
            catch
            {
                // ignored - locationId will remain 0
            }
            // A miss or a failed query both lead to inserting a new location, which gives the
            // address/coordinate triple a single row on later calls.
            if (locationId <= 0)
            {
                // The unmodified address is passed here while the lookup used an empty string for
                // null.
                locationId = AddLocation(address, latitude, longitude);
            }
            return locationId;
        }

        /// <summary>
        /// Gets the storage information object about a specified stored record.
        /// </summary>
        /// <param name="storageID">The ID of the recorded device which shall be returned</param>
        /// <returns>An instance of the <see cref="AzureBlobStorageInfo"/> containing all informations</returns>
        public AzureBlobStorageInfo GetStorage(long storageID)
        {
            return SelectFirst_Condition(TableStorage, AzureBlobStorageInfo.Columns, ParseStoreInfo, null, false,
                    ("ID", supportedTypes._long, storageID));
        }

        /// <summary>
        /// Gets the location information object about a specified stored location ID.
        /// </summary>
        /// <param name="locationID">The ID of the location which shall be returned</param>
        /// <returns>An instance of the <see cref="LocationInfo"/> containing all informations</returns>
        public new LocationInfo GetLocation(long locationID)
        {
            return SelectFirst_Condition(TableLocation, LocationInfo.Columns, ParseLocationInfo, null, false,
                    ("ID", supportedTypes._long, locationID));
        }

        /// <summary>
        /// Gets the record information object about a specified stored record by it's ID.
        /// </summary>
        /// <param name="recordID">The DB record ID which shall be returned</param>
        /// <param name="includeStorageInfo">indication if the storage information of the related device shall be returned too</param>
        /// <param name="includeLocationInfo">indication if the location information of the related location shall be returned too</param>
        /// <returns>An instance of the <see cref="AzureBlobRecordInfo"/> containing all informations</returns>
        public AzureBlobRecordInfo GetRecord(long recordID, bool includeStorageInfo, bool includeLocationInfo)
        {
            var ret = SelectFirst_Condition(TableStorageRec, AzureBlobRecordInfo.Columns, ParseRecordInfo, null, false,
                    ("ID", supportedTypes._long, recordID));
            // A mismatch in ID means no row was found, so the related storage and location are not
            // loaded.
            if (ret.ID == recordID)
            {
                if (includeStorageInfo)
                    ret.Storage = GetStorage(ret.Storage.ID);
                if (includeLocationInfo && ret.Location != null)
                    ret.Location = GetLocation(ret.Location.ID);
            }
            return ret;
        }

        /// <summary>
        /// Gets the record information object about a specified stored record.
        /// </summary>
        /// <param name="storePath">the relative path of the recorded data file</param>
        /// <returns>An instance of the <see cref="AzureBlobRecordInfo"/> containing all informations</returns>
        public AzureBlobRecordInfo GetRecord(string storePath)
        {
            var ret = SelectFirst_Condition(TableStorageRec, AzureBlobRecordInfo.Columns, ParseRecordInfo, null, false,
                    ("Path", supportedTypes._string, storePath));
            // Storage and location are loaded unconditionally here, using the IDs from the parsed
            // record row.
            ret.Storage = GetStorage(ret.Storage.ID);
            if (ret.Location != null)
                ret.Location = GetLocation(ret.Location.ID);
            return ret;
        }

        /// <summary>
        /// Get the amount of created datarecords
        /// </summary>
        /// <param name="storageId">the storage id of the containing data</param>
        /// <returns>amount of record data files</returns>
        public long GetRecordCount(long storageID)
        {
            // The storage ID is a long, so inlining it into the SQL text cannot inject text.
            return Select_Int64($"SELECT COUNT(ID) FROM {TableStorageRec} WHERE StorageID = {storageID}");
        }

        /// <summary>
        /// Get the autoincresming counter of the recordings to get the unique counter to generate a path or name.
        /// </summary>
        /// <param name="storageId">the storage id of the containing data</param>
        /// <returns>The current value of the counter bevore increment</returns>
        public long GetRecordAutoID(long storageID)
        {
            // Returns the counter before increment and stores counter + 1, so consecutive calls
            // yield e.g. 1, 2, 3. Read and write are separate statements.
            var ret = Select_Int64($"SELECT RecordAutoID FROM {TableStorage} WHERE ID = {storageID}");
            Update(TableStorage, new List<(string, supportedTypes, object)> {
                ("RecordAutoID", supportedTypes._long, ret + 1)
            }, ("ID", supportedTypes._long, storageID));
            return ret;
        }

        /// <summary>
        /// Gets the storage information objects of all device information records in the database.
        /// </summary>
        /// <returns>An enumeration of <see cref="AzureBlobStorageInfo"/> containing all informations</returns>
        public IEnumerable<AzureBlobStorageInfo> GetStorages()
        {
            return SelectAllRows_Condition(TableStorage, AzureBlobStorageInfo.Columns, ParseStoreInfo, "ID", true);
        }

        /// <summary>
        /// Gets the record information object about all stored records from a device information record in the database.
        /// </summary>
        /// <param name="storageID">The ID of the recorded device which shall be returned</param>
        /// <param name="includeStorageInfo">indication if the storage information of the related device shall be returned too</param>
        /// <param name="includeLocationInfo">indication if the location information of the related location shall be returned too</param>
        /// <returns>An instance of the <see cref="AzureBlobRecordInfo"/> containing all informations</returns>
        public IEnumerable<AzureBlobRecordInfo> GetRecords(long storageID, bool includeStorageInfo, bool includeLocationInfo)
        {
            foreach (var rec in SelectAllRows_Condition(TableStorageRec, AzureBlobRecordInfo.Columns, ParseRecordInfo,
                    null, false, ("StorageID", supportedTypes._long, storageID)))
            {
                var ret = rec;
                if (includeStorageInfo)
                    ret.Storage = GetStorage(rec.Storage.ID);
                // Unlike the single record getters, the location is loaded without a null check.
                if (includeLocationInfo)
                    ret.Location = GetLocation(rec.Location.ID);
                yield return ret;
            }
        }

        /// <summary>
        /// Gets the record ID of all stored records from a device information record in the database.
        /// </summary>
        /// <param name="storageID">The ID of the recorded device which shall be returned</param>
        /// <returns>IEnumerable of record IDs</returns>
        public IEnumerable<long> GetRecordIDs(long storageID)
        {
            foreach (var rec in SelectAllRows_Condition(TableStorageRec, new[] { "ID" }, ParseLong, "ID",
                    true, ("StorageID", supportedTypes._long, storageID)))
            {
                yield return rec;
            }
        }

        /// <summary>
        /// Read and creates the File Manager Record of a device data record by it's DB ID.
        /// </summary>
        /// <param name="storageID">The ID of the recorded device which shall be returned</param>
        /// <param name="includeStorageInfo">indication if the storage information of the related device shall be returned too</param>
        /// <param name="includeLocationInfo">indication if the location information of the related location shall be returned too</param>
        /// <returns>the requested <see cref="AzureBlobRecordInfo"/></returns>
        public AzureBlobRecordInfo GetFirstRecordByStorageID(long storageID, bool includeStorageInfo, bool includeLocationInfo)
        {
            // The lowest ID is returned first, which is the earliest inserted record of the
            // storage.
            var ret = SelectFirst_SQLCmd($"SELECT * FROM {TableStorageRec} WHERE StorageID = {storageID} ORDER BY ID LIMIT 1", AzureBlobRecordInfo.Columns, ParseRecordInfo);
            if (includeStorageInfo)
                ret.Storage = GetStorage(ret.Storage.ID);
            if (includeLocationInfo && ret.Location != null)
                ret.Location = GetLocation(ret.Location.ID);
            return ret;
        }

        /// <summary>
        /// Read and creates the File Manager Record of a device data record by the data path of the record.
        /// </summary>
        /// <param name="storePath">The data store path of the data record</param>
        /// <param name="includeStorageInfo">indication if the storage information of the related device shall be returned too</param>
        /// <param name="includeLocationInfo">indication if the location information of the related location shall be returned too</param>
        /// <returns>the requested <see cref="AzureBlobRecordInfo"/></returns>
        public AzureBlobRecordInfo GetFirstRecordByStorePath(string storePath, bool includeStorageInfo, bool includeLocationInfo)
        {
            var escapedPath = storePath?.Replace("'", "''");
            // Matches any path starting with storePath; single quotes are doubled to keep the
            // literal intact, and the lowest ID wins when several paths share the prefix.
            var ret = SelectFirst_SQLCmd($"SELECT * FROM {TableStorageRec} WHERE Path like '{escapedPath}%' ORDER BY ID LIMIT 1", AzureBlobRecordInfo.Columns, ParseRecordInfo);
            if (includeStorageInfo)
                ret.Storage = GetStorage(ret.Storage.ID);
            if (includeLocationInfo && ret.Location != null)
                ret.Location = GetLocation(ret.Location.ID);
            return ret;
        }

        /// <summary>
        /// Deletes the database records of a specified data storage.
        /// </summary>
        /// <param name="storageID">The ID of the record which shall be deleted</param>
        public void DeleteStorage(long storageID)
        {
            // Per record properties are reset before the record rows are deleted, because the
            // reset calls take record IDs that are read from tbl_StorageRec.
            GetRecordIDs(storageID).ToList().ForEach(id => {
                ResetHistoricalPropertiesOfRecord(id);
                ResetLoggerPropertiesOfRecord(id);
                ResetStreamPropertiesOfRecord(id);
            });
            // Recording level properties are reset before the storage row itself is removed.
            ResetHistoricalPropertiesOfRecording(storageID);
            ResetDevicePropertiesOfRecording(storageID);
            // Records are deleted before their owning storage row.
            Delete(TableStorageRec, new List<(string, supportedTypes, object)>{
                ("StorageID", supportedTypes._long, storageID)
            });
            Delete(TableStorage, new List<(string, supportedTypes, object)>{
                ("ID", supportedTypes._long, storageID)
            });
        }

        /// <summary>
        /// Deletes the database records of a specified stored data entry.
        /// </summary>
        /// <param name="recordID">The ID of the record which shall be deleted</param>
        public void DeleteRecord(long recordID)
        {
            // Properties are reset before the row is deleted, while the record ID still refers to
            // an existing row.
            ResetHistoricalPropertiesOfRecord(recordID);
            ResetLoggerPropertiesOfRecord(recordID);
            ResetStreamPropertiesOfRecord(recordID);
            Delete(TableStorageRec, new List<(string, supportedTypes, object)>{
                ("ID", supportedTypes._long, recordID)
            });
        }

        /// <summary>
        /// Rewrites the stored path of one record and returns the reloaded record.
        /// </summary>
        public AzureBlobRecordInfo UpdateRecordPath(long recordID, string newPath, bool includeStorageInfo, bool includeLocationInfo)
        {
            Update(TableStorageRec, new List<(string, supportedTypes, object)>{
                ("Path", supportedTypes._string, newPath)
            }, ("ID", supportedTypes._long, recordID));
            // Reloading returns the stored values after the update.
            return GetRecord(recordID, includeStorageInfo, includeLocationInfo);
        }

        /// <summary>
        /// Create the defined tables in the database
        /// </summary>
        protected override void CreateInitialTables()
        {
            // Location table is created first. Record rows refer to it by LocationID, and storage
            // rows refer to it by StorageID, without foreign key constraints.
            CreateTable(TableLocation, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "Latitude REAL",
                "Longitude REAL",
                "Address TEXT"
            });
            CreateTable(TableStorage, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "DataSize INTEGER",
                "SystemID TEXT",
                "Layout TEXT",
                "Alias TEXT",
                "Topic TEXT",
                "SystemIDAlias TEXT",
                "SystemSource TEXT",
                "RecordAutoID INTEGER",
                "StreamType INTEGER",
                "LoggerStreamType TEXT"
            });
            CreateTable(TableStorageRec, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "Path TEXT",
                "Alias TEXT",
                "CycleTime INTEGER",
                "UTC_Offset REAL",
                "StorageID INTEGER",
                "LocationID INTEGER",
                "OldDataStructure INTEGER"
            });

            // The base tables are created after the tables of this store.
            base.CreateInitialTables();
        }

        /// <summary>
        /// Check the tables and make sure that the configured tables exist
        /// </summary>
        protected override void CheckTables()
        {
            // make sure that no update is missing
            var exisitingColumns = SelectAllRows_SQLCmd<string>("select name from pragma_table_info('tbl_Storage')", new string[0], ParseString);
            // Columns added after the first schema are appended on older databases so that inserts
            // and the parsers find them.
            if (!exisitingColumns.Contains("StreamType"))
            {
                Execute("ALTER TABLE tbl_Storage ADD StreamType INTEGER");
            }
            if (!exisitingColumns.Contains("SystemSource"))
            {
                Execute("ALTER TABLE tbl_Storage ADD SystemSource TEXT");
            }
            if (!exisitingColumns.Contains("LoggerStreamType"))
            {
                Execute("ALTER TABLE tbl_Storage ADD LoggerStreamType TEXT");
                // Rows that existed before this column are set to 'plc'; new rows are given an
                // empty string by AddStorage when none is provided.
                Execute("UPDATE tbl_Storage SET LoggerStreamType = 'plc' WHERE LoggerStreamType IS NULL");
            }

            // Base checks run after this store's columns are migrated.
            base.CheckTables();
        }

        /// <summary>
        /// Parse the returned dictonary of the SQLite type free database access to gain the typed Slave Information
        /// </summary>
        /// <param name="valuedic">The returned untyped dictionary from the SQLite</param>
        /// <returns>The parsed <see cref="AzureBlobStorageInfo"/></returns>
        AzureBlobStorageInfo ParseStoreInfo(Dictionary<string, object> valuedic)
        {
            var ret = new AzureBlobStorageInfo();
            try
            {
                ret.ID = (long)valuedic["ID"];
                // A null or non-integer DataSize is read as 0.
                ret.DataSize = valuedic["DataSize"] is long ? (long)valuedic["DataSize"] : 0;
                ret.SystemID = valuedic["SystemID"].ToString();
                ret.Layout = valuedic["Layout"].ToString();
                ret.Alias = valuedic["Alias"].ToString();
                ret.Topic = valuedic["Topic"].ToString();
                ret.SystemIDAlias = valuedic["SystemIDAlias"].ToString();
                // An empty alias falls back to the system ID, so SystemIDAlias is never empty when
                // SystemID is set.
                if (string.IsNullOrEmpty(ret.SystemIDAlias))
                {
                    ret.SystemIDAlias = ret.SystemID;
                }
                // SystemSource may be absent or null on older rows; those become an empty string.
                ret.SystemSource = valuedic.TryGetValue("SystemSource", out var systemSourceValue) && systemSourceValue != null && systemSourceValue is not DBNull
                    ? systemSourceValue.ToString()
                    : string.Empty;
                ret.RecordAutoID = (long)valuedic["RecordAutoID"];

                // Rows created before the StreamType column carry null and are reported as
                // UNKNOWN.
                if (valuedic["StreamType"] != null && valuedic["StreamType"] is not DBNull)
                {
                    ret.StreamType = (HistoricalRecordingInfo.RecordingStreamType)(int)(long)valuedic["StreamType"];
                }
                else
                {
                    ret.StreamType = HistoricalRecordingInfo.RecordingStreamType.Unknown;
                }
                ret.LoggerStreamType = valuedic.TryGetValue("LoggerStreamType", out var loggerStreamTypeValue) && loggerStreamTypeValue != null && loggerStreamTypeValue is not DBNull
                    ? loggerStreamTypeValue.ToString()
                    : string.Empty;
            }
            catch (Exception ex)
            {
                // Any missing column or wrong cast is rethrown as a single exception carrying the
                // inner message.
                throw new Exception("Error parsing data from SQLite" + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Parse the returned dictonary of the SQLite type free database access to gain the typed Slave Information
        /// </summary>
        /// <param name="valuedic">The returned untyped dictionary from the SQLite</param>
        /// <returns>The parsed <see cref="AzureBlobRecordInfo"/></returns>
        AzureBlobRecordInfo ParseRecordInfo(Dictionary<string, object> valuedic)
        {
            var ret = new AzureBlobRecordInfo();
            try
            {
                ret.ID = (long)valuedic["ID"];
                ret.DataPath = valuedic["Path"].ToString();
                ret.Alias = valuedic["Alias"].ToString();
                ret.CycleTime = (long)valuedic["CycleTime"];
                // This cast requires a REAL value; a null UTC_Offset fails and is rethrown as a
                // parse error.
                ret.UtcOffset = (double)valuedic["UTC_Offset"];

                ret.Storage = new AzureBlobStorageInfo();
                ret.Storage.ID = (long)valuedic["StorageID"];

                // LocationID 0 is kept as a location object with ID 0, so Location is never null
                // after parsing.
                ret.Location = new LocationInfo((long)valuedic["LocationID"]);
                // Any positive stored value means the old data structure is used.
                ret.OldDataStructure = ((long)valuedic["OldDataStructure"]) > 0;
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from SQLite" + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Parse the returned dictonary of the SQLite type free database access to gain the typed Location Information
        /// </summary>
        /// <param name="valuedic">The returned untyped dictionary from the SQLite</param>
        /// <returns>The parsed <see cref="LocationInfo"/></returns>
        LocationInfo ParseLocationInfo(Dictionary<string, object> valuedic)
        {
            LocationInfo ret;
            try
            {
                ret = new LocationInfo((long)valuedic["ID"]);
                ret.Address = valuedic["Address"].ToString();
                // Coordinates must be stored as REAL; a null value fails the cast.
                ret.Latitude = (double)valuedic["Latitude"];
                ret.Longitude = (double)valuedic["Longitude"];

            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from SQLite" + ex.Message);
            }
            return ret;
        }
    }
}
