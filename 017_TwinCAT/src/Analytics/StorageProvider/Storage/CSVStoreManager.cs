/*
 * Keeps catalog metadata for CSV recordings in a SQLite database, using the inherited SQLite
 * helpers. It stores three kinds of rows: storages, which describe a topic, system, layout and
 * data size combination; records, which point at data files of a storage; and locations, which
 * records reference by ID. Callers usually resolve a storage ID with FindStorage, which reuses a
 * matching row or inserts a new one, and then add records against that ID. The getters rebuild
 * info objects from rows and then load the linked storage and location. Record paths can be stored
 * relative to StorePath and are made absolute again when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Info;
using System.Text.Json.Nodes;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using TwinCAT.Analytics.StorageProvider.StorageManager;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Adds the storage, record and location tables to the SQLite base class, which supplies
    /// Insert, Update, Delete, Select and Execute.
    /// </summary>
    public class CSVStoreManager : SQLiteStoreManager
    {
        /// <summary>
        /// Table names used both in the generic helper calls and inside the literal SQL strings
        /// below, which spell some of them out directly.
        /// </summary>
        private const string TableStorage = "tbl_Storage";
        private const string TableStorageRec = "tbl_StorageRecord";
        private const string TableLocation = "tbl_Location";


        /// <summary>
        /// When relativePath is true, record paths under storePath are written relative to it, so
        /// the catalog still works if the whole store folder is moved.
        /// </summary>
        public CSVStoreManager(string storePath, bool relativePath = false)
            : base("CSVStore", storePath)
        {
            StorePath = storePath;
            RelativePath = relativePath;

            // Read before Connect is called, so it reflects whether the database existed before
            // this instance connected. AddStorage clears it once the first storage row is written.
            NewCreated = !this.DatabaseExists;

            this.Connect();
        }


        public string StorePath { get; }

        public bool NewCreated { get; private set; }

        public bool RelativePath { get; }

        public override void Connect()
        {
            base.Connect();
        }

        public override void Disconnect()
        {
            base.Disconnect();
        }

        /// <summary>
        /// Guid overload that converts both IDs to their default string form, which is how the
        /// SystemID and Layout columns are stored and compared.
        /// </summary>
        public long AddStorage(string topic, Guid systemID, Guid layout, long datasize, string alias, string systemIDAlias, RecordingStreamType streamType, string loggerStreamType, string source = "")
        {
            return AddStorage(topic, systemID.ToString(), layout.ToString(), datasize, alias, systemIDAlias, streamType, loggerStreamType, source);
        }

        public long AddStorage(string topic, string systemID, string layout, long datasize, string alias, string systemIDAlias, RecordingStreamType streamType, string loggerStreamType, string source = "")
        {
            // The store is no longer treated as freshly created once it holds a storage row.
            NewCreated = false;
            // RecordAutoID starts at 1; GetRecordAutoID hands out that value and then increments
            // it. A null source or logger stream type is stored as an empty string, so the
            // empty-source fallback in FindStorage can match the row later.
            return Insert(TableStorage, new List<(string column, supportedTypes type, object value)>
            { new ("SystemID", supportedTypes._string, systemID),
                new ("Layout", supportedTypes._string, layout),
                new ("Alias", supportedTypes._string, alias),
                new ("Topic", supportedTypes._string, topic),
                new ("DataSize", supportedTypes._long, datasize),
                new ("SystemIDAlias", supportedTypes._string, systemIDAlias),
                new ("SystemSource", supportedTypes._string, source ?? string.Empty),
                new ("RecordAutoID", supportedTypes._string, "1"),
                new ("StreamType", supportedTypes._long, streamType),
                new ("LoggerStreamType", supportedTypes._string, loggerStreamType ?? string.Empty)
            });
        }

        /// <summary>
        /// Inserts the storage and then reads the new row back, so the returned info carries the
        /// database-assigned ID and any fallbacks applied by ParseStoreInfo.
        /// </summary>
        public void AddStorage(string topic, string systemID, string layout, long datasize, string alias, string systemIDAlias, RecordingStreamType streamType, string loggerStreamType, out CsvDBStorageInfo storage, string source = "")
        {
            var id = AddStorage(topic, systemID, layout, datasize, alias, systemIDAlias, streamType, loggerStreamType, source);
            storage = GetStorage(id);
        }

        /// <summary>
        /// Always inserts a new row. FindLocation is the lookup-or-insert variant.
        /// </summary>
        public long AddLocation(string address, double latitude = 0, double longitude = 0)
        {
            return Insert(TableLocation, new List<(string column, supportedTypes type, object value)>
            { new ( "Latitude", supportedTypes._double, latitude ),
                new ( "Longitude", supportedTypes._double, longitude ),
                new ( "Address", supportedTypes._string, address ) });
        }

        public void AddLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            var id = AddLocation(address, latitude, longitude);
            location = GetLocation(id);
        }

        /// <summary>
        /// dataSize is accepted but not written to the record row. The returned value is the ID
        /// produced by Insert.
        /// </summary>
        public long AddRecord(string dataPath, string alias, long cycleTime, long dataSize, long storageID, double utcOffset = 0, long locationID = 0)
        {
            string path = dataPath;
            // Example: with StorePath "C:\Store" and dataPath "C:\Store\rec\a.csv", the row holds
            // "rec\a.csv". ParseRecordInfo combines it back with StorePath when the row is read.
            if (RelativePath)
            {
                path = CreateRelativePath(StorePath, dataPath);
            }

            return Insert(TableStorageRec, new List<(string column, supportedTypes type, object value)>
            { new ( "Path", supportedTypes._string, path ),
                new ("Alias", supportedTypes._string, alias ),
                new ( "CycleTime", supportedTypes._long, cycleTime ),
                new ( "UTC_Offset",  supportedTypes._double, utcOffset ),
                new ( "StorageID", supportedTypes._long, storageID ),
                new ( "LocationID", supportedTypes._long, locationID) });
        }

        public void AddRecord(string dataPath, string alias, long cycleTime, long dataSize, long storageID, double utcOffset, long locationID, out CsvDBRecordInfo record)
        {
            var id = AddRecord(dataPath, alias, cycleTime, dataSize, storageID, utcOffset, locationID);
            record = GetRecord(id);
        }

        /// <summary>
        /// Guid overload that forwards to the string form with the same string conversion
        /// AddStorage uses, so lookups match rows inserted through either overload.
        /// </summary>
        public long FindStorage(string topic, Guid systemID, Guid layout, long datasize, RecordingStreamType streamType, string loggerStreamType, string alias = null, string systemIDAlias = null, string source = "")
        {
            return FindStorage(topic, systemID.ToString(), layout.ToString(), datasize, streamType, loggerStreamType, alias, systemIDAlias, source);
        }

        public long FindStorage(string topic, string systemID, string layout, long datasize, RecordingStreamType streamType, string loggerStreamType, string alias = null, string systemIDAlias = null, string source = "")
        {
            return FindStorage(topic, systemID, layout, datasize, streamType, loggerStreamType, out bool _, alias, systemIDAlias, source);
        }

        /// <summary>
        /// Returns the ID of a matching storage, creating one when none matches. wasCreated is true
        /// only when this call inserted a row that received a positive ID.
        /// </summary>
        public long FindStorage(string topic, string systemID, string layout, long datasize, RecordingStreamType streamType, string loggerStreamType, out bool wasCreated, string alias = null, string systemIDAlias = null, string source = "")
        {
            wasCreated = false;
            long storeID = 0;
            try
            {
                // topic, system ID, layout and data size must always match exactly. Alias and
                // SystemIDAlias are only added to the filter when they are non-null, so passing
                // null means any value matches.
                var wildcards = new List<(string column, supportedTypes type, object value)>
                   { new("@systemID", supportedTypes._string, systemID),
                   new("@layout", supportedTypes._string, layout),
                   new("@topic", supportedTypes._string, topic),
                   new("@datasize", supportedTypes._long, datasize)
                   };
                var conditions = "SystemID = @systemID AND Layout = @layout AND Topic = @topic AND DataSize = @datasize";
                if (systemIDAlias != null)
                {
                    conditions = conditions + " AND SystemIDAlias = @systemIDAlias";
                    wildcards.Add(new("@systemIDAlias", supportedTypes._string, systemIDAlias));
                }
                if (alias != null)
                {
                    conditions = conditions + " AND Alias = @alias";
                    wildcards.Add(new("@alias", supportedTypes._string, alias));
                }

                // A separate copy of the conditions and parameters is used for the source filter,
                // because the fallback query below needs the list without the @source parameter.
                var sourceConditions = conditions;
                var sourceWildcards = new List<(string column, supportedTypes type, object value)>(wildcards);
                if (!string.IsNullOrEmpty(source))
                {
                    sourceConditions = sourceConditions + " AND SystemSource = @source";
                    sourceWildcards.Add(new("@source", supportedTypes._string, source));
                }

                // Select_Int64 is given 0 as its default, so a missing row yields 0, which is
                // treated as not found.
                storeID = Select_Int64("SELECT ID FROM tbl_Storage WHERE " + sourceConditions, 0, sourceWildcards.ToArray());

                // Fallback for rows written before a source was known. With source "A", a row
                // whose SystemSource is NULL or '' is reused and then stamped with "A". A row
                // already stamped with "B" does not match, and a new storage is created instead.
                if (storeID <= 0 && !string.IsNullOrEmpty(source))
                {
                    storeID = Select_Int64($"SELECT ID FROM {TableStorage} WHERE {conditions} AND (SystemSource IS NULL OR SystemSource = '')", 0, wildcards.ToArray());
                    if (storeID > 0)
                        UpdateSystemSourceIfEmpty(storeID, source);
                }
            }
            catch
            {
            }

            // Reached both when no row matched and when the lookup threw, because the catch above
            // discards exceptions. In either case a new storage row is inserted.
            if (storeID <= 0)
            {
                storeID = AddStorage(topic, systemID, layout, datasize, alias, systemIDAlias, streamType, loggerStreamType, source);
                wasCreated = storeID > 0;
            }

            return storeID;
        }

        /// <summary>
        /// The empty-source condition in the WHERE clause means a source that is already set is
        /// never overwritten, even if this is called twice for the same row.
        /// </summary>
        private void UpdateSystemSourceIfEmpty(long storeID, string source)
        {
            try
            {
                Execute("UPDATE tbl_Storage SET SystemSource = @source WHERE ID = @id AND (SystemSource IS NULL OR SystemSource = '')",
                    new("@source", supportedTypes._string, source), new("@id", supportedTypes._long, storeID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The IS NULL test is needed because in SQL "NULL &lt;&gt; value" is not true, so a NULL
        /// alias would otherwise never be replaced. Errors are swallowed, so a failed update leaves
        /// the old alias.
        /// </summary>
        private void UpdateSystemIDAliasIfDifferent(long storeID, string systemIDAlias)
        {
            try
            {
                Execute("UPDATE tbl_Storage SET SystemIDAlias = @systemIDAlias WHERE ID = @id AND (SystemIDAlias IS NULL OR SystemIDAlias <> @systemIDAlias)",
                    new("@systemIDAlias", supportedTypes._string, systemIDAlias), new("@id", supportedTypes._long, storeID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// recordingID is used as a tbl_Storage ID and recordID as a tbl_StorageRecord ID. Nothing
        /// happens unless both are positive.
        /// </summary>
        public override void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
        {
            if (recordingID <= 0 || recordID <= 0)
                return;

            // A blank alias is ignored rather than written, so runtime updates cannot clear a
            // stored alias.
            if (!string.IsNullOrWhiteSpace(systemIDAlias))
                UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);

            if (locationInfo is null)
                return;

            // FindLocation inserts the location if no exact match exists, so a usable ID is
            // normally available here.
            var locationID = FindLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude);
            if (locationID <= 0)
                return;

            try
            {
                // Only writes when the stored location differs, which avoids needless writes when
                // the same metadata is reported again.
                Execute("UPDATE tbl_StorageRecord SET LocationID = @locationID WHERE ID = @recordID AND (LocationID IS NULL OR LocationID <> @locationID)",
                    new("@locationID", supportedTypes._long, locationID), new("@recordID", supportedTypes._long, recordID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lookup-or-insert for locations. Address, latitude and longitude must all match exactly,
        /// including exact equality of the doubles. A null address is queried as "" but passed
        /// unchanged to AddLocation.
        /// </summary>
        public long FindLocation(string address, double latitude = 0, double longitude = 0)
        {
            long locationID = 0;
            try
            {
                locationID = Select_Int64("SELECT ID FROM tbl_Location WHERE Address = @address AND Latitude = @latitude AND Longitude = @longitude", 0,
                   new("@address", supportedTypes._string, address ?? ""), new("@latitude", supportedTypes._double, latitude), new("@longitude", supportedTypes._double, longitude));
            }
            catch
            {
            }

            if (locationID <= 0)
                locationID = AddLocation(address, latitude, longitude);

            return locationID;
        }

        /// <summary>
        /// The column list must match the keys ParseStoreInfo reads. Only RecordAutoID, ID,
        /// SystemID, Layout, Alias, Topic and SystemIDAlias are read without a presence check
        /// there.
        /// </summary>
        public CsvDBStorageInfo GetStorage(long storageID)
        {
            return SelectFirst_Condition(TableStorage, new[]
              { nameof(CsvDBStorageInfo.ID), nameof(CsvDBStorageInfo.DataSize), nameof(CsvDBStorageInfo.SystemID)
            ,nameof(CsvDBStorageInfo.Layout),nameof(CsvDBStorageInfo.Alias),nameof(CsvDBStorageInfo.Topic),nameof(CsvDBStorageInfo.SystemIDAlias)
                ,nameof(CsvDBStorageInfo.SystemSource),nameof(CsvDBStorageInfo.RecordAutoID),nameof(CsvDBStorageInfo.StreamType), nameof(CsvDBStorageInfo.LoggerStreamType)
            }, ParseStoreInfo, whereValues: ("ID", supportedTypes._long, storageID));
        }

        public LocationInfo GetLocation(long locationID)
        {
            return SelectFirst_Condition(TableLocation, new[]
              { nameof(LocationInfo.ID), nameof(LocationInfo.Latitude), nameof(LocationInfo.Longitude), nameof(LocationInfo.Address) },
                ParseLocationInfo, whereValues: ("ID", supportedTypes._long, locationID));
        }

        /// <summary>
        /// ParseRecordInfo fills only the storage and location IDs. The follow-up calls replace
        /// those stubs with fully loaded rows when the IDs are positive, which costs up to two
        /// extra queries per record.
        /// </summary>
        public CsvDBRecordInfo GetRecord(long recordID)
        {
            var record = SelectFirst_Condition(TableStorageRec, new[]
              { nameof(CsvDBRecordInfo.ID), "Path", nameof(CsvDBRecordInfo.Alias),
                  nameof(CsvDBRecordInfo.CycleTime), "UTC_Offset", "StorageID", "LocationID" },
                ParseRecordInfo, whereValues: ("ID", supportedTypes._long, recordID));
            {
                if (record.Storage.ID > 0)
                    record.Storage = GetStorage(record.Storage.ID);
                if (record.Location != null && record.Location.ID > 0)
                    record.Location = GetLocation(record.Location.ID);
            }
            return record;
        }

        /// <summary>
        /// Same as the ID overload, but matches the Path column exactly. The value must be in the
        /// stored form, which is relative when RelativePath is set.
        /// </summary>
        public CsvDBRecordInfo GetRecord(string storePath)
        {
            var record = SelectFirst_Condition(TableStorageRec, new[]
              { nameof(CsvDBRecordInfo.ID), "Path", nameof(CsvDBRecordInfo.Alias),
                  nameof(CsvDBRecordInfo.CycleTime), "UTC_Offset", "StorageID", "LocationID" },
                ParseRecordInfo, whereValues: ("Path", supportedTypes._string, storePath));
            {
                if (record.Storage.ID > 0)
                    record.Storage = GetStorage(record.Storage.ID);
                if (record.Location != null && record.Location.ID > 0)
                    record.Location = GetLocation(record.Location.ID);
            }
            return record;
        }

        /// <summary>
        /// Returns only the IDs of the storage's records. DeleteStorage uses it to reset record
        /// properties before the rows are removed.
        /// </summary>
        public IEnumerable<long> GetRecordIDs(long storageID)
        {
            return SelectAllRows_Condition(TableStorageRec, new[] { "ID" }, r => (long)r[nameof(CsvDBRecordInfo.ID)], whereValues: (nameof(storageID), supportedTypes._long, storageID));
        }

        public long GetRecordCount(long storageID)
        {
            return Select_Int64($"SELECT COUNT(ID) FROM {TableStorageRec} WHERE StorageID = {storageID}");
        }

        /// <summary>
        /// Reads the counter and writes the counter plus one, so successive calls on a new storage
        /// return 1, 2, 3. The read and the write are two separate statements.
        /// </summary>
        public long GetRecordAutoID(long storageID)
        {
            var autoid = Select_Int64($"SELECT RecordAutoID FROM {TableStorage} WHERE ID = {storageID}");
            Update(TableStorage, new List<(string column, supportedTypes type, object value)> { new(nameof(CsvDBStorageInfo.RecordAutoID), supportedTypes._long, autoid + 1) },
                (nameof(CsvDBStorageInfo.ID), supportedTypes._long, storageID));
            return autoid;
        }

        /// <summary>
        /// Returns every storage ordered by ID, parsed with the same column set as GetStorage.
        /// </summary>
        public IEnumerable<CsvDBStorageInfo> GetStorages()
        {
            return SelectAllRows_Condition(TableStorage, new[]
              { nameof(CsvDBStorageInfo.ID), nameof(CsvDBStorageInfo.DataSize), nameof(CsvDBStorageInfo.SystemID),
                  nameof(CsvDBStorageInfo.Layout), nameof(CsvDBStorageInfo.Alias), nameof(CsvDBStorageInfo.Topic), nameof(CsvDBStorageInfo.SystemIDAlias)
                ,nameof(CsvDBStorageInfo.SystemSource),nameof(CsvDBStorageInfo.RecordAutoID),nameof(CsvDBStorageInfo.StreamType), nameof(CsvDBStorageInfo.LoggerStreamType)

              }, ParseStoreInfo, nameof(CsvDBStorageInfo.ID), true);
        }

        /// <summary>
        /// Lazily evaluated through yield, so the storage and location lookups for each record run
        /// only as the caller enumerates.
        /// </summary>
        public IEnumerable<CsvDBRecordInfo> GetRecords(long storageID)
        {
            var recordsInt = SelectAllRows_Condition(TableStorageRec, new[]
               { nameof(CsvDBRecordInfo.ID), "Path", nameof(CsvDBRecordInfo.Alias),
                   nameof(CsvDBRecordInfo.CycleTime), "UTC_Offset", "StorageID", "LocationID" },
                 ParseRecordInfo, whereValues: ("StorageID", supportedTypes._long, storageID));
            foreach (var r in recordsInt)
            {
                var record = r;
                {
                    if (record.Storage.ID > 0)
                        record.Storage = GetStorage(r.Storage.ID);
                    if (record.Location != null && record.Location.ID > 0)
                        record.Location = GetLocation(r.Location.ID);
                }
                yield return record;
            }
        }

        /// <summary>
        /// Prefix match on Path via LIKE, with single quotes doubled so they stay literal in the
        /// SQL text. Unlike the storage-ID overload, the returned records keep their storage and
        /// location as ID-only stubs.
        /// </summary>
        public IEnumerable<CsvDBRecordInfo> GetRecords(string storePath)
        {
            var escapedPath = storePath?.Replace("'", "''");
            return SelectAllRows_SQLCmd($"SELECT * FROM {TableStorageRec} WHERE Path like '{escapedPath}%' ORDER BY ID", new[]
               { nameof(CsvDBRecordInfo.ID), "Path", nameof(CsvDBRecordInfo.Alias),
                   nameof(CsvDBRecordInfo.CycleTime), "UTC_Offset", "StorageID", "LocationID" },
                 ParseRecordInfo);
        }

        /// <summary>
        /// The record IDs are collected into a list first, and the reset calls run while the record
        /// and storage rows still exist. The storage's records are then deleted, and the storage
        /// row is deleted last.
        /// </summary>
        public void DeleteStorage(long storageID)
        {
            GetRecordIDs(storageID).ToList().ForEach(id =>
            {
                ResetHistoricalPropertiesOfRecord(id);
                ResetLoggerPropertiesOfRecord(id);
                ResetStreamPropertiesOfRecord(id);
            });
            ResetHistoricalPropertiesOfRecording(storageID);
            ResetDevicePropertiesOfRecording(storageID);
            Delete(TableStorageRec, new() { new("StorageID", supportedTypes._long, storageID) });
            Delete(TableStorage, new() { new("ID", supportedTypes._long, storageID) });
        }

        /// <summary>
        /// Resets the record's historical, logger and stream properties before its row is removed.
        /// The parent storage and the location are left untouched.
        /// </summary>
        public void DeleteRecord(long recordID)
        {
            ResetHistoricalPropertiesOfRecord(recordID);
            ResetLoggerPropertiesOfRecord(recordID);
            ResetStreamPropertiesOfRecord(recordID);
            Delete(TableStorageRec, new() { new("ID", supportedTypes._long, recordID) });
        }

        /// <summary>
        /// Applies the same relative-path conversion as AddRecord and then re-reads the row, so the
        /// returned info has the path made absolute again.
        /// </summary>
        public CsvDBRecordInfo UpdateRecordPath(long recordID, string newPath)
        {
            string path = newPath;
            if (RelativePath)
            {
                path = CreateRelativePath(StorePath, newPath);
            }
            Update(TableStorageRec, [("Path", supportedTypes._string, path)], ("ID", supportedTypes._long, recordID));
            return GetRecord(recordID);
        }

        /// <summary>
        /// Creates the three tables for a new database and then lets the base class create its own
        /// tables.
        /// </summary>
        protected override void CreateInitialTables()
        {
            CreateTable(TableLocation, new[] { "ID INTEGER PRIMARY KEY NOT NULL", "Latitude REAL", "Longitude REAL", "Address TEXT" });
            CreateTable(TableStorage, new[] { "ID INTEGER PRIMARY KEY NOT NULL", "DataSize INTEGER", "SystemID TEXT", "Layout TEXT", "Alias TEXT", "Topic TEXT", "SystemIDAlias TEXT", "SystemSource TEXT", "RecordAutoID INTEGER", "StreamType INTEGER", "LoggerStreamType TEXT" });
            CreateTable(TableStorageRec, new[] { "ID INTEGER PRIMARY KEY NOT NULL", "Path TEXT", "Alias TEXT", "CycleTime INTEGER", "UTC_Offset INT", "StorageID INTEGER", "LocationID INTEGER" });
            base.CreateInitialTables();
        }

        /// <summary>
        /// Brings an existing database up to the current layout. Older tbl_Storage tables gain
        /// StreamType, SystemSource and LoggerStreamType, and missing tables are created with the
        /// full schema.
        /// </summary>
        protected override void CheckTables()
        {
            //Handle upgrade from previous version
            if (SelectAllRows_SQLCmd<string>(@$"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableStorage}'", new[] { "name" }, ParseString).Any())
            {
                var columns = SelectAllRows_SQLCmd("SELECT name FROM PRAGMA_TABLE_INFO('tbl_Storage')", new string[] { }, ParseString);
                if (!columns.Contains("StreamType"))
                {
                    Execute("ALTER TABLE tbl_Storage ADD StreamType INTEGER");
                }
                if (!columns.Contains("SystemSource"))
                {
                    Execute("ALTER TABLE tbl_Storage ADD SystemSource TEXT");
                }
                if (!columns.Contains(nameof(CsvDBStorageInfo.LoggerStreamType)))
                {
                    // Existing rows get 'plc' as their logger stream type. Rows inserted later get
                    // the value passed to AddStorage, or an empty string.
                    Execute("ALTER TABLE tbl_Storage ADD LoggerStreamType TEXT");
                    Execute("UPDATE tbl_Storage SET LoggerStreamType = 'plc' WHERE LoggerStreamType IS NULL");
                }

            }
            else
                CreateTable(TableStorage, new[] { "ID INTEGER PRIMARY KEY NOT NULL", "DataSize INTEGER", "SystemID TEXT", "Layout TEXT", "Alias TEXT", "Topic TEXT", "SystemIDAlias TEXT", "SystemSource TEXT", "RecordAutoID INTEGER", "StreamType INTEGER", "LoggerStreamType TEXT" });

            // The location and record tables are checked independently of tbl_Storage, so a
            // database missing only one of them is repaired.
            if (!SelectAllRows_SQLCmd(@$"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableLocation}'", new[] { "name" }, ParseString).Any())
            {
                CreateTable(TableLocation, new[] { "ID INTEGER PRIMARY KEY NOT NULL", "Latitude REAL", "Longitude REAL", "Address TEXT" });
            }

            if (!SelectAllRows_SQLCmd(@$"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableStorageRec}'", new[] { "name" }, ParseString).Any())
            {
                CreateTable(TableStorageRec, new[] { "ID INTEGER PRIMARY KEY NOT NULL", "Path TEXT", "Alias TEXT", "CycleTime INTEGER", "UTC_Offset INT", "StorageID INTEGER", "LocationID INTEGER" });
            }
            base.CheckTables();
        }

        /// <summary>
        /// Turns an absolute path into one relative to masterPath using Uri.MakeRelativeUri. The
        /// trailing separator makes masterPath count as a folder; without it, the last folder name
        /// would be dropped from the base.
        /// </summary>
        private string CreateRelativePath(string masterPath, string absolutePath)
        {
            // append trailing path separator if it's not already there
            string masterPathWithTrailingSlash = masterPath;
            if (!masterPathWithTrailingSlash.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                masterPathWithTrailingSlash += System.IO.Path.DirectorySeparatorChar;
            }

            Uri folderUri = new Uri(masterPathWithTrailingSlash);
            // MakeRelativeUri returns forward slashes and percent-escaped characters, for example
            // "rec/my%20file.csv", which become "rec\my file.csv" on Windows.
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(new Uri(absolutePath)).ToString().Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Maps one tbl_StorageRecord row to a record info. Parse failures are rethrown as a plain
        /// Exception that carries the inner message.
        /// </summary>
        private CsvDBRecordInfo ParseRecordInfo(Dictionary<string, object> valuedic)
        {
            CsvDBRecordInfo info = new();
            try
            {
                info.ID = (long)valuedic[nameof(CsvDBRecordInfo.ID)];
                info.DataPath = valuedic["Path"].ToString();
                // Relative paths written by AddRecord or UpdateRecordPath are rooted at StorePath
                // here, so callers always receive absolute paths.
                if (!System.IO.Path.IsPathRooted(info.DataPath))
                    info.DataPath = System.IO.Path.Combine(StorePath, info.DataPath);
                info.Alias = valuedic[nameof(CsvDBRecordInfo.Alias)].ToString();
                info.CycleTime = (long)valuedic[nameof(CsvDBRecordInfo.CycleTime)];
                // UTC_Offset is declared INT, so SQLite may return an integer type even though a
                // double is written on insert. Each possible runtime type is converted to double.
                if (valuedic["UTC_Offset"] is long i)
                    info.UtcOffset = Convert.ToDouble(i);
                else if (valuedic["UTC_Offset"] is int i2)
                    info.UtcOffset = Convert.ToDouble(i2);
                else
                    info.UtcOffset = (double)valuedic["UTC_Offset"];
                info.Storage.ID = (long)valuedic["StorageID"];
                // Only the ID is set here. GetRecord and GetRecords(long) load the full location
                // afterwards.
                info.Location = new LocationInfo((long)valuedic["LocationID"]);
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
            return info;
        }

        /// <summary>
        /// Maps one tbl_Storage row to a storage info, tolerating NULLs and columns that are
        /// missing in older schemas.
        /// </summary>
        private CsvDBStorageInfo ParseStoreInfo(Dictionary<string, object> valuedic)
        {
            CsvDBStorageInfo info = new();
            try
            {
                info.ID = (long)valuedic[nameof(CsvDBStorageInfo.ID)];
                // Any non-integer DataSize, such as a DBNull from an older row, is read as 0.
                if (valuedic[nameof(CsvDBStorageInfo.DataSize)].GetType() == typeof(long))
                    info.DataSize = (long)valuedic[nameof(CsvDBStorageInfo.DataSize)];
                else
                    info.DataSize = 0;
                info.SystemID = valuedic[nameof(CsvDBStorageInfo.SystemID)].ToString();
                info.Layout = valuedic[nameof(CsvDBStorageInfo.Layout)].ToString();
                info.Alias = valuedic[nameof(CsvDBStorageInfo.Alias)].ToString();
                info.Topic = valuedic[nameof(CsvDBStorageInfo.Topic)].ToString();
                info.SystemIDAlias = valuedic[nameof(CsvDBStorageInfo.SystemIDAlias)].ToString();
                // An empty SystemIDAlias falls back to the SystemID, so the alias is never empty
                // when SystemID has a value.
                if (string.IsNullOrEmpty(info.SystemIDAlias))
                    info.SystemIDAlias = info.SystemID;
                info.SystemSource = valuedic.ContainsKey(nameof(CsvDBStorageInfo.SystemSource))
                    && valuedic[nameof(CsvDBStorageInfo.SystemSource)] != null
                    && !(valuedic[nameof(CsvDBStorageInfo.SystemSource)] is DBNull)
                    ? valuedic[nameof(CsvDBStorageInfo.SystemSource)].ToString()
                    : string.Empty;
                info.RecordAutoID = (long)valuedic[nameof(CsvDBStorageInfo.RecordAutoID)];
                if (valuedic.ContainsKey(nameof(CsvDBStorageInfo.StreamType)))
                {
                    if (valuedic[nameof(CsvDBStorageInfo.StreamType)] != null && !(valuedic[nameof(CsvDBStorageInfo.StreamType)] is DBNull))
                    {
                        // SQLite returns integers as long, so the value is narrowed to int before
                        // the enum cast. NULL or a missing column leaves the enum's default value.
                        info.StreamType = (RecordingStreamType)(int)(long)valuedic[nameof(CsvDBStorageInfo.StreamType)];
                    }
                    else
                    {
                        info.StreamType = default;
                    }
                }
                else
                {
                    info.StreamType = default;
                }
                info.LoggerStreamType = valuedic.ContainsKey(nameof(CsvDBStorageInfo.LoggerStreamType))
                    && valuedic[nameof(CsvDBStorageInfo.LoggerStreamType)] != null
                    && !(valuedic[nameof(CsvDBStorageInfo.LoggerStreamType)] is DBNull)
                    ? valuedic[nameof(CsvDBStorageInfo.LoggerStreamType)].ToString()
                    : string.Empty;
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
            return info;
        }

        /// <summary>
        /// Latitude and Longitude are cast straight to double, which relies on the REAL columns
        /// returning doubles. Failures are rethrown in the same form as the other parsers.
        /// </summary>
        private LocationInfo ParseLocationInfo(Dictionary<string, object> valuedic)
        {
            try
            {
                return new LocationInfo((long)valuedic[nameof(LocationInfo.ID)], valuedic[nameof(LocationInfo.Address)].ToString(), (double)valuedic[nameof(LocationInfo.Latitude)],
                       (double)valuedic[nameof(LocationInfo.Longitude)]);
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
        }
    }
}
