/*
 * Keeps the bookkeeping for one named storage in its own SQLite file: which symbol streams exist,
 * the records taken from each, their locations and the separations inside a record. Connect and
 * Disconnect share a per-instance count, so the file stays open until every successful Connect is
 * matched by a Disconnect. A new file gets its tables from CreateInitialTables, and an existing
 * file is brought up to date by CheckTables; both pass on to the base class last. The public
 * methods insert, look up or insert, update, read and delete rows through the base class helpers,
 * which take column lists and (name, type, value) tuples. The private Parse methods turn each row
 * dictionary the helpers return into an info object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.Info;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.StorageManager;

namespace TwinCAT.Analytics.StorageProvider.Storage.Influx
{
    /// <summary>
    /// Builds on SQLiteStoreManager. Every query below goes through the base helpers (Insert,
    /// Update, Delete, Execute, SelectFirst_Condition, SelectAllRows_Condition,
    /// SelectAllRows_SQLCmd, Select_Int32, Select_Int64), and these need the connection that
    /// Connect opens.
    /// </summary>
    public class InfluxDBStoreManager : SQLiteStoreManager
    {
        /// <summary>
        /// This count belongs to the instance, so managers of other storages (each with its own
        /// SQLite file) do not count towards it. Only a successful base.Connect raises it, and
        /// Disconnect closes the connection only once it is back at zero.
        /// </summary>
        int counter;

        /// <summary>
        /// One row per record. StorageID links it to a storage row, and the RecordID column holds a
        /// per-storage running number that is kept apart from the row's ID.
        /// </summary>
        const string RecordsTable = "tbl_Records";
        /// <summary>
        /// One row per distinct stream identity. The columns that ReturnOrAddStorage matches on
        /// decide when an existing row is reused.
        /// </summary>
        const string StoragesTable = "tbl_Storages";
        /// <summary>
        /// Name of the older storage table. CheckTables only reads it, copies its rows and drops
        /// it.
        /// </summary>
        const string StoragesTable_V2 = "tbl_Storages_V2";
        /// <summary>
        /// Location rows. A record points to one of them through its LocationID.
        /// </summary>
        const string TableLocation = "tbl_Location";
        /// <summary>
        /// Separations inside a record. They are linked by their RecordID column and read in
        /// StartTime order.
        /// </summary>
        const string RecordSeparationTable = "tbl_RecordSeparations";

        /// <summary>
        /// The file name is built from the storage name, so a storage called Line1 uses
        /// InfluxDB_Line1_DataManagement in the folder set by InfluxDBStorageSettings. Two managers
        /// built with the same name use the same file but keep separate counts.
        /// </summary>
        public InfluxDBStoreManager(String storagename) : base(String.Concat("InfluxDB_", storagename, "_DataManagement"), InfluxDBStorageSettings.Influx_SQLite_FolderPath)
        {
        }

        public override void Connect()
        {
            try
            {
                // If base.Connect throws, the increment below is skipped and the count stays where
                // it was.
                base.Connect();
                Interlocked.Increment(ref counter);
            }
            catch (Exception e)
            {
                // Callers get a plain Exception that carries only the inner message. The original
                // exception type and stack are not kept.
                throw new Exception("Error while Connection to DataManagement_SQLite: " + e.Message);
            }
        }

        public override void Disconnect()
        {
            // The decrement and the undo stop the count from going below zero when Disconnect is
            // called more often than Connect. For example, a count of 0 goes to -1 and back to 0.
            if (Interlocked.Decrement(ref counter) < 0)
            {
                Interlocked.Increment(ref counter);
            }
            // The check reads the field again rather than the value Decrement returned. When the
            // count was already 0, it is still 0 here, so base.Disconnect runs in that case too.
            if (counter == 0)
            {
                base.Disconnect();
            }
        }
        #region Table Stuff

        /// <summary>
        /// Used for a new file. It creates the four tables before the base class adds its own, so
        /// they exist before anything else touches the file.
        /// </summary>
        protected override void CreateInitialTables()
        {
            // This tbl_Storages column list is repeated twice in CheckTables. All three copies
            // must stay the same, or getStorage and ParseStorageInfo will ask for columns that a
            // given path did not create.
            base.CreateTable(StoragesTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "SystemID TEXT",
                "SystemIDAlias TEXT",
                "SystemSource TEXT",
                "SymbolInfo BLOB",
                "Layout TEXT",
                "DataSize INTEGER",
                "Topic TEXT",
                "Alias TEXT",
                "RecordAutoID INTEGER",
                "StreamType INTEGER",
                "LoggerStreamType TEXT"
            });

            // The ID is the row key that getRecord looks up. RecordID is NOT NULL, and addRecord
            // always fills it.
            base.CreateTable(RecordsTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "StorageID INTEGER",
                "LocationID INTEGER",
                "StartTime INTEGER",
                "EndTime INTEGER",
                "CycleTime INTEGER",
                "RecordAlias TEXT",
                "HasSubSymbols INTEGER",
                "RecordID INTEGER NOT NULL"
            });

            base.CreateTable(TableLocation, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "Latitude REAL",
                "Longitude REAL",
                "Address TEXT",
            });

            // RecordID here holds the ID a separation belongs to. getSubRecords filters on it.
            base.CreateTable(RecordSeparationTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "RecordID INTEGER NOT NULL",
                "EventText TEXT",
                "StartTime INTEGER",
                "EndTime INTEGER"
            });

            // Runs after the tables above, so anything the base class creates comes after them.
            base.CreateInitialTables();
        }

        /// <summary>
        /// Upgrades an existing file in place. The V2 import runs first; the column checks then add
        /// any columns an older tbl_Storages lacks.
        /// </summary>
        protected override void CheckTables()
        {

            // The table list is read from sqlite_master. The V2 import only runs when the old
            // table is still in the file, and since the table is dropped at the end, the import
            // happens at most once.
            if (SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + StoragesTable_V2 + "'", new string[] { "name" }, ParseString).Any())
            {
                // The copy below writes SystemSource and LoggerStreamType, so the table is made
                // with both columns.
                base.CreateTable(StoragesTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "SystemID TEXT",
                "SystemIDAlias TEXT",
                "SystemSource TEXT",
                "SymbolInfo BLOB",
                "Layout TEXT",
                "DataSize INTEGER",
                "Topic TEXT",
                "Alias TEXT",
                "RecordAutoID INTEGER",
                "StreamType INTEGER",
                "LoggerStreamType TEXT"
            });
                // ToArray reads all V2 rows into memory before any insert or the drop, so the read
                // is finished before the old table goes away. The V2 ID is parsed, but it is not
                // passed to addStorage, so each row gets whatever ID the new insert assigns.
                foreach (InfluxDBStorageInfo item in SelectAllRows_SQLCmd("SELECT * FROM tbl_Storages_V2", new string[] { "ID", "SystemID", "SystemIDAlias", "SymbolInfo", "Layout", "DataSize", "Topic", "Alias", "RecordAutoID" }, ParseStorageInfo_V2).ToArray())
                {
                    // Imported rows get stream type 0, logger stream type plc and an empty source,
                    // because the V2 table has none of these columns.
                    addStorage(item.SystemID, item.SymInfo, item.Layout, (uint)item.DataSize, item.Topic, item.SystemIDAlias, item.Alias, 0, "plc", "");
                }
                // The drop happens only after every row has been copied. If an insert throws, the
                // exception leaves CheckTables and the V2 table stays in place.
                DropTable(StoragesTable_V2);
            }

            // The table may not exist on this path if there was no V2 table to import and the file
            // never had one. The else branch below creates it then.
            if (SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + StoragesTable + "'", new string[] { "name" }, ParseString).Any())
            {
                var columns = SelectAllRows_SQLCmd<string>("SELECT name FROM PRAGMA_TABLE_INFO('" + StoragesTable + "')", new string[] { }, ParseString);
                if (columns.Any() && !columns.Contains("StreamType"))
                {
                    Execute("ALTER TABLE " + StoragesTable + " ADD StreamType INTEGER");
                }

                if (columns.Any() && !columns.Contains("SystemSource"))
                {
                    Execute("ALTER TABLE " + StoragesTable + " ADD SystemSource TEXT");
                }
                if (columns.Any() && !columns.Contains("LoggerStreamType"))
                {
                    Execute("ALTER TABLE " + StoragesTable + " ADD LoggerStreamType TEXT");
                    // Rows that existed before this column get plc, the same value the V2 import
                    // writes. Rows that already have a value are left alone because of the IS NULL
                    // filter.
                    Execute("UPDATE " + StoragesTable + " SET LoggerStreamType = 'plc' WHERE LoggerStreamType IS NULL");
                }
            }
            else
            {
                base.CreateTable(StoragesTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "SystemID TEXT",
                "SystemIDAlias TEXT",
                "SystemSource TEXT",
                "SymbolInfo BLOB",
                "Layout TEXT",
                "DataSize INTEGER",
                "Topic TEXT",
                "Alias TEXT",
                "RecordAutoID INTEGER",
                "StreamType INTEGER",
                "LoggerStreamType TEXT"
            });
            }

            // The three checks below only create missing tables. They do not add columns to tables
            // that already exist.
            if (!SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + RecordsTable + "'", new string[] { "name" }, ParseString).Any())
            {
                base.CreateTable(RecordsTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "StorageID INTEGER",
                "LocationID INTEGER",
                "StartTime INTEGER",
                "EndTime INTEGER",
                "CycleTime INTEGER",
                "RecordAlias TEXT",
                "HasSubSymbols INTEGER",
                "RecordID INTEGER NOT NULL"            });
            }

            if (!SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TableLocation + "'", new string[] { "name" }, ParseString).Any())
            {

                base.CreateTable(TableLocation, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "Latitude REAL",
                "Longitude REAL",
                "Address TEXT",
            });
            }

            if (!SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + RecordSeparationTable + "'", new string[] { "name" }, ParseString).Any())
            {
                base.CreateTable(RecordSeparationTable, new string[] {
                "ID INTEGER PRIMARY KEY NOT NULL",
                "RecordID INTEGER NOT NULL",
                "EventText TEXT",
                "StartTime INTEGER",
                "EndTime INTEGER"
            });
            }

            // Runs last, after this class's tables and columns are in place.
            base.CheckTables();

        }
        #endregion

        #region Insert Stuff
        /// <summary>
        /// The out overload reads the row back with getRecord, using the value addRecord returns as
        /// the row ID.
        /// </summary>
        public void addRecord(long StorageID, long locationID, long cycleTime, string recordAlias, out InfluxDBRecordInfo record)
        {
            long recordID = addRecord(StorageID, locationID, cycleTime, recordAlias);
            record = getRecord(recordID);
        }
        /// <summary>
        /// Gives the new row a RecordID one above the value read for this storage. The read takes
        /// the RecordID column of the first matching row, with RecordID passed as the ordering
        /// column. For example, if it returns 4, the new row gets 5. StartTime and EndTime both
        /// start at 0 and are set later through updateTimeStamp.
        /// </summary>
        public long addRecord(long storageID, long locationID, long cycleTime, string recordAlias)
        {
            long recordwithalias = SelectFirst_Condition(RecordsTable, new string[] { "RecordID" }, ParseLong, "RecordID", false, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[]
            {
            new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StorageID", SQLiteHandling.supportedTypes._long, storageID)
            });
            long historicalstarttime = 0;
            // The value Insert returns is passed straight on. The out overload and addStorage's
            // callers treat it as the new row's ID.
            return Insert(RecordsTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StorageID", SQLiteHandling.supportedTypes._long, storageID),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("LocationID", SQLiteHandling.supportedTypes._long, locationID),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StartTime", SQLiteHandling.supportedTypes._long, historicalstarttime),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("EndTime", SQLiteHandling.supportedTypes._long, historicalstarttime),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("CycleTime", SQLiteHandling.supportedTypes._long, cycleTime),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("RecordAlias", SQLiteHandling.supportedTypes._string, recordAlias),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("RecordID", SQLiteHandling.supportedTypes._long, recordwithalias + 1),
            });

        }

        /// <summary>
        /// Inserts, then reads the row back by its new ID, so the out value includes every column
        /// that was stored.
        /// </summary>
        public void addStorage(Guid systemId, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, out InfluxDBStorageInfo storage, string source = "")
        {
            long storeID = addStorage(systemId, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, source);
            storage = getStorage(storeID);
        }
        /// <summary>
        /// Stores both Guids as their string form. ReturnOrAddStorage compares against the same
        /// form when it looks for an existing row.
        /// </summary>
        public long addStorage(Guid systemId, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, string source = "")
        {
            return addStorage(systemId.ToString(), symInfo, layout.ToString(), dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, source);
        }

        /// <summary>
        /// Always inserts a new row and never checks for an existing one; ReturnOrAddStorage does
        /// that check. RecordAutoID starts at 0, which GetNextRecordAutoID counts up from. A null
        /// source or loggerStreamType is stored as an empty string.
        /// </summary>
        public long addStorage(string systemId, byte[] symInfo, string layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, string source = "")
        {
            return Insert(StoragesTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SystemID", SQLiteHandling.supportedTypes._string, systemId),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SystemIDAlias", SQLiteHandling.supportedTypes._string, systemIDAlias),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SystemSource", SQLiteHandling.supportedTypes._string, source ?? ""),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SymbolInfo", SQLiteHandling.supportedTypes._byteArr, symInfo),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Layout", SQLiteHandling.supportedTypes._string, layout),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("DataSize", SQLiteHandling.supportedTypes._uint, dataSize),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Topic", SQLiteHandling.supportedTypes._string, topic),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Alias", SQLiteHandling.supportedTypes._string, alias),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("RecordAutoID", SQLiteHandling.supportedTypes._long, 0),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StreamType", SQLiteHandling.supportedTypes._long, streamType),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("LoggerStreamType", SQLiteHandling.supportedTypes._string, loggerStreamType ?? "")
                });
        }

        /// <summary>
        /// Always inserts. When only an address is given, both coordinates are stored as 0.
        /// </summary>
        public long AddLocation(string address, double latitude = 0, double longitude = 0)
        {
            return Insert(TableLocation, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Latitude", SQLiteHandling.supportedTypes._double, latitude),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Longitude", SQLiteHandling.supportedTypes._double, longitude),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Address", SQLiteHandling.supportedTypes._string, address)
                });
        }
        public void AddLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            long locationID = AddLocation(address, latitude, longitude);
            location = getLocation(locationID);
        }

        /// <summary>
        /// Both IDs must be positive, or nothing is changed. recordingID is used as a storage row
        /// ID (the alias update targets tbl_Storages), and recordID is used as a record row ID.
        /// </summary>
        public override void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
        {
            if (recordingID <= 0 || recordID <= 0)
            {
                return;
            }

            // A blank or whitespace-only alias leaves the stored alias as it is.
            if (!string.IsNullOrWhiteSpace(systemIDAlias))
            {
                UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);
            }

            // With no location given, the method stops after the alias step, so an earlier
            // LocationID on the record stays.
            if (locationInfo == null)
            {
                return;
            }

            // Reuses a location row that matches by address, or by coordinates when the address is
            // empty. Otherwise it adds a new row.
            long locationID = ReturnOrAddLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude);
            if (locationID <= 0)
            {
                return;
            }

            try
            {
                // The WHERE clause only writes when the value actually changes. Any error from the
                // statement is swallowed, so the caller is never told whether the record was
                // updated.
                Execute(
                    "UPDATE " + RecordsTable + " SET LocationID = @locationID WHERE ID = @recordID AND (LocationID IS NULL OR LocationID <> @locationID)",
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@locationID", SQLiteHandling.supportedTypes._long, locationID),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@recordID", SQLiteHandling.supportedTypes._long, recordID)
                );
            }
            catch
            {
            }
        }
        #endregion

        #region Update Stuff
        /// <summary>
        /// -1 means leave this column unchanged. The startTime test comes first, so calling with
        /// only recordID writes EndTime = -1. Passing both times writes them together in one
        /// update.
        /// </summary>
        public void updateTimeStamp(long recordID, long endTime = -1, long startTime = -1)
        {
            if (startTime == -1)
                Update(RecordsTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("EndTime", SQLiteHandling.supportedTypes._long, endTime)
                },
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, recordID));
            else if (endTime == -1)
            {
                Update(RecordsTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StartTime", SQLiteHandling.supportedTypes._long, startTime)
                },
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, recordID));
            }
            else
            {
                Update(RecordsTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StartTime", SQLiteHandling.supportedTypes._long, startTime),
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("EndTime", SQLiteHandling.supportedTypes._long, endTime)
                },
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, recordID));
            }
        }
        #endregion

        /// <summary>
        /// Returns the storage row that was found or inserted. If the lookup failed, it looks up ID
        /// 0 instead, and the result depends on what SelectFirst_Condition returns when no row
        /// matches.
        /// </summary>
        public void ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, out InfluxDBStorageInfo storage, string source = "", bool useSystemIDAliasForLookup = true)
        {
            long storeID;
            storeID = ReturnOrAddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, out bool wasCreated, source, useSystemIDAliasForLookup);

            storage = getStorage(storeID);
        }

        /// <summary>
        /// Like <see cref="ReturnOrAddStorage(Guid,byte[],Guid,uint,string,string,string,RecordingStreamType,string,out InfluxDBStorageInfo,string,bool)"/> but reports whether a new storage row was inserted.
        /// </summary>
        public void ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, out InfluxDBStorageInfo storage, out bool wasCreated, string source = "", bool useSystemIDAliasForLookup = true)
        {
            long storeID = ReturnOrAddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, out wasCreated, source, useSystemIDAliasForLookup);
            storage = getStorage(storeID);
        }

        public long ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, string source = "", bool useSystemIDAliasForLookup = true)
        {
            return ReturnOrAddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, out bool _, source, useSystemIDAliasForLookup);
        }

        /// <summary>
        /// <paramref name="wasCreated"/> is true only when a new row was inserted (not when an existing storage with the same identity fields was reused).
        /// </summary>
        public long ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, out bool wasCreated, string source = "", bool useSystemIDAliasForLookup = true)
        {
            // Both outputs start as "not created" and 0, and they stay that way if anything below
            // throws, because the catch only logs.
            wasCreated = false;
            long storeID = 0;
            try
            {
                // Only the fields that were actually given become equality conditions, so a null
                // topic or alias, or a DataSize of 0, matches any stored value.
                List<ValueTuple<string, SQLiteHandling.supportedTypes, object>> conditions = new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>();
                // Guid.ToString never returns null, so the SystemID and Layout conditions are
                // always added.
                if (systemID.ToString() != null)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SystemID", SQLiteHandling.supportedTypes._string, systemID.ToString()));
                // The alias is only part of the identity when useSystemIDAliasForLookup is true.
                // When it is false, a stream with a new alias is matched to the same row, and the
                // alias is then updated below.
                if (useSystemIDAliasForLookup && systemIDAlias != null)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("systemIDAlias", SQLiteHandling.supportedTypes._string, systemIDAlias));
                if (symInfo != null)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SymbolInfo", SQLiteHandling.supportedTypes._byteArr, symInfo));
                if (layout.ToString() != null)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Layout", SQLiteHandling.supportedTypes._string, layout.ToString()));
                if (dataSize > 0)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("DataSize", SQLiteHandling.supportedTypes._uint, dataSize));
                if (topic != null)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Topic", SQLiteHandling.supportedTypes._string, topic));
                if (alias != null)
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("Alias", SQLiteHandling.supportedTypes._string, alias));
                // StreamType is always matched, including value 0.
                conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StreamType", SQLiteHandling.supportedTypes._uint, streamType));
                // The source condition has to be the last one added. The fallback below removes
                // the last entry to drop it again.
                if (!string.IsNullOrEmpty(source))
                    conditions.Add(new ValueTuple<string, SQLiteHandling.supportedTypes, object>("SystemSource", SQLiteHandling.supportedTypes._string, source));

                storeID = SelectFirst_Condition(StoragesTable, new string[] { "ID" }, ParseLong, null, false, conditions.ToArray());

                // Source-scoped rows may already exist without this source column filled by older recordings.
                if (storeID <= 0 && !string.IsNullOrEmpty(source))
                {
                    // Retries without the source condition. For example, an older row with an
                    // empty SystemSource matches here, and that row is then given this source.
                    conditions.RemoveAt(conditions.Count - 1);
                    storeID = SelectFirst_Condition(StoragesTable, new string[] { "ID" }, ParseLong, null, false, conditions.ToArray());
                    if (storeID > 0)
                    {
                        UpdateSystemSourceIfEmpty(storeID, source);
                    }
                }

                // A reused row takes on a new non-empty alias. That update is skipped when the
                // stored alias is already the same.
                if (storeID > 0 && !string.IsNullOrEmpty(systemIDAlias))
                {
                    UpdateSystemIDAliasIfDifferent(storeID, systemIDAlias);
                }

                // A new row is only inserted when both lookups found nothing. Its fields are the
                // arguments as given, not the reduced condition set.
                if (storeID <= 0)
                {
                    storeID = addStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, source);
                    wasCreated = storeID > 0;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown. The caller can only tell that something
                // failed from a return value of 0 or from a missing row.
                ASP_Logging.LogStorageError("Error Returning Storage from Datastore: " + e.Message, "", "");
            }
            return storeID;
        }

        /// <summary>
        /// The WHERE clause also skips rows whose alias already equals the new value. Errors are
        /// ignored.
        /// </summary>
        private void UpdateSystemIDAliasIfDifferent(long storeID, string systemIDAlias)
        {
            try
            {
                string sql = "UPDATE " + StoragesTable + " SET SystemIDAlias = @systemIDAlias WHERE ID = @id AND (SystemIDAlias IS NULL OR SystemIDAlias <> @systemIDAlias)";
                Execute(sql, new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@systemIDAlias", SQLiteHandling.supportedTypes._string, systemIDAlias), new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@id", SQLiteHandling.supportedTypes._long, storeID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills SystemSource only while it is NULL or empty, so a source that is already set is
        /// never overwritten. Errors are ignored.
        /// </summary>
        private void UpdateSystemSourceIfEmpty(long storeID, string source)
        {
            try
            {
                string sql = "UPDATE " + StoragesTable + " SET SystemSource = @source WHERE ID = @id AND (SystemSource IS NULL OR SystemSource = '')";
                Execute(sql, new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@source", SQLiteHandling.supportedTypes._string, source), new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@id", SQLiteHandling.supportedTypes._long, storeID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// With an address, the lookup matches on the address alone and the coordinates are
        /// ignored. Without one, it matches on exact latitude and longitude. A failed or empty
        /// lookup (passed as default 0) falls through to adding a new row.
        /// </summary>
        public long ReturnOrAddLocation(string address, double latitude = 0, double longitude = 0)
        {
            long locationID = 0;
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    locationID = Select_Int64($"SELECT ID FROM {TableLocation} WHERE Latitude = @latitude AND Longitude = @longitude", 0, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
                        new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@latitude", SQLiteHandling.supportedTypes._double, latitude),
                        new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@longitude", SQLiteHandling.supportedTypes._double, longitude)
                    });
                }
                else
                {
                    locationID = Select_Int64($"SELECT ID FROM {TableLocation} WHERE Address = @address", 0, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
                        new ValueTuple<string, SQLiteHandling.supportedTypes, object>("@address", SQLiteHandling.supportedTypes._string, address)
                    });
                }
            }
            catch { }
            // Any result that is not positive counts as not found, and that includes a swallowed
            // query error. Such a case therefore adds a new location instead of failing.
            if (locationID <= 0)
            {
                locationID = AddLocation(address, latitude, longitude);
            }

            return locationID;
        }
        #region Select Stuff

        /// <summary>
        /// This is an iterator, so the query runs only when the caller starts enumerating, not when
        /// the method is called. Rows come back ordered by ID.
        /// </summary>
        public IEnumerable<InfluxDBRecordInfo> getRecordsByStorage(long storageID)
        {
            IEnumerable<InfluxDBRecordInfo> recordsInfo = SelectAllRows_Condition(RecordsTable, new String[] { "ID", "StorageID", "LocationID", "StartTime", "EndTime", "CycleTime", "RecordAlias", "RecordID" }, ParseRecordInfo, "ID", true, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StorageID", SQLiteHandling.supportedTypes._long, storageID)
            });

            foreach (InfluxDBRecordInfo item in recordsInfo)
                yield return item;
        }

        /// <summary>
        /// Looks up by the ID column. ParseRecordInfo puts that ID into RecordID and the RecordID
        /// column into RecordAliasID.
        /// </summary>
        public InfluxDBRecordInfo getRecord(long recID)
        {
            return SelectFirst_Condition(RecordsTable, new String[] { "ID", "StorageID", "LocationID", "StartTime", "EndTime", "CycleTime", "RecordAlias", "RecordID" }, ParseRecordInfo, null, false, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, recID)
            });
        }

        public InfluxDBStorageInfo getStorage(long storageID)
        {
            // Reads all twelve storage columns, so it needs a table with the columns that
            // CheckTables adds.
            return SelectFirst_Condition(StoragesTable, new String[] { "ID", "SystemID", "SystemIDAlias", "SystemSource", "SymbolInfo", "Layout", "DataSize", "Topic", "Alias", "RecordAutoID", "StreamType", "LoggerStreamType" }, ParseStorageInfo, null, false, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, storageID)
            });
        }

        public IEnumerable<InfluxDBStorageInfo> getStorages()
        {
            // An empty condition array returns every storage, ordered by ID.
            return SelectAllRows_Condition(StoragesTable, new String[] { "ID", "SystemID", "SystemIDAlias", "SystemSource", "SymbolInfo", "Layout", "DataSize", "Topic", "Alias", "RecordAutoID", "StreamType", "LoggerStreamType" }, ParseStorageInfo, "ID", true, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
            });
        }

        public LocationInfo getLocation(long locationID)
        {
            return SelectFirst_Condition(TableLocation, new String[] { "ID", "Latitude", "Longitude", "Address" }, ParseLocationInfo, null, false, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[] {
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, locationID)
            });
        }

        public long getRecordCount(long storageID)
        {
            // storageID is a long, so the value put into the SQL text is always a number.
            return Select_Int64($"SELECT COUNT(ID) FROM {RecordsTable} WHERE StorageID = {storageID}");
        }

        public IEnumerable<InfluxDBSubRecInfo> getSubRecords(long recID)
        {
            // Separations come back in StartTime order. Like getRecordsByStorage, nothing is read
            // until the caller enumerates.
            IEnumerable<InfluxDBSubRecInfo> subsInfo = SelectAllRows_Condition(RecordSeparationTable, new String[] { "ID", "RecordID", "EventText", "StartTime", "EndTime" }, ParseSubRecordInfo, "StartTime", true, new ValueTuple<string, SQLiteHandling.supportedTypes, object>[]
            {
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("RecordID", SQLiteHandling.supportedTypes._long, recID)
            });

            foreach (InfluxDBSubRecInfo item in subsInfo)
                yield return item;
        }
        #endregion

        /// <summary>
        /// Reads the stored counter, adds one, writes it back and returns it. Starting from the 0
        /// that addStorage writes, the first call returns 1 and the second returns 2. The read and
        /// the write are separate statements.
        /// </summary>
        public int GetNextRecordAutoID(long storageID)
        {
            int nextID = Select_Int32($"SELECT RecordAutoID FROM {StoragesTable} WHERE ID = {storageID}");
            nextID++;
            Update(StoragesTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                     new ValueTuple<string, SQLiteHandling.supportedTypes, object>("RecordAutoID", SQLiteHandling.supportedTypes._long, nextID)
                },
                new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, storageID));
            return nextID;
        }

        #region Delete Stuff
        /// <summary>
        /// The record list is fully read with ToList before anything is deleted. Each record's
        /// properties are reset using its row ID (RecordID after parsing), then the storage-level
        /// properties are reset. Only after that are the record rows deleted, and the storage row
        /// last.
        /// </summary>
        public void DeleteStorage(long storageID)
        {
            // delete all records
            getRecordsByStorage(storageID).ToList().ForEach(item =>
            {
                ResetHistoricalPropertiesOfRecord(item.RecordID);
                ResetLoggerPropertiesOfRecord(item.RecordID);
                ResetStreamPropertiesOfRecord(item.RecordID);
            });

            ResetHistoricalPropertiesOfRecording(storageID);
            ResetDevicePropertiesOfRecording(storageID);

            Delete(RecordsTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("StorageID", SQLiteHandling.supportedTypes._long, storageID)
                });
            Delete(StoragesTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, storageID)
                });
        }
        /// <summary>
        /// Resets the record's properties before deleting its row. Separation rows in
        /// tbl_RecordSeparations are not deleted here.
        /// </summary>
        public void DeleteRecord(long recordID)
        {
            ResetHistoricalPropertiesOfRecord(recordID);
            ResetLoggerPropertiesOfRecord(recordID);
            ResetStreamPropertiesOfRecord(recordID);
            Delete(RecordsTable, new List<ValueTuple<string, SQLiteHandling.supportedTypes, object>>
                {
                    new ValueTuple<string, SQLiteHandling.supportedTypes, object>("ID", SQLiteHandling.supportedTypes._long, recordID)
                });
        }
        #endregion

        #region Parse Section
        /// <summary>
        /// Every cast expects the stored value to be a long, and a NULL in any of these columns
        /// makes the cast throw. HasSubSymbols is not read.
        /// </summary>
        private InfluxDBRecordInfo ParseRecordInfo(Dictionary<string, object> valuedic)
        {
            InfluxDBRecordInfo info = new InfluxDBRecordInfo();
            try
            {
                // The row key goes into RecordID, and the per-storage running number from the
                // RecordID column goes into RecordAliasID.
                info.RecordID = (long)valuedic["ID"];
                info.StorageID = (long)valuedic["StorageID"];
                info.LocationID = (long)valuedic["LocationID"];
                info.StartTime = (long)valuedic["StartTime"];
                info.EndTime = (long)valuedic["EndTime"];
                info.CycleTime = (long)valuedic["CycleTime"];
                info.RecordAlias = valuedic["RecordAlias"].ToString();
                info.RecordAliasID = (long)valuedic["RecordID"];
            }
            catch (Exception e)
            {
                // The exception is rethrown without the original type, and the message is joined
                // to the prefix with no separator.
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
            return info;
        }

        /// <summary>
        /// Fills a separation from its five columns. A NULL number makes its cast throw, and that
        /// is rethrown with the same prefix.
        /// </summary>
        private InfluxDBSubRecInfo ParseSubRecordInfo(Dictionary<string, object> valuedic)
        {
            InfluxDBSubRecInfo info = new InfluxDBSubRecInfo();
            try
            {
                info.ID = (long)valuedic["ID"];
                info.RecordID = (long)valuedic["RecordID"];
                info.EventText = valuedic["EventText"].ToString();
                info.StartTime = (long)valuedic["StartTime"];
                info.EndTime = (long)valuedic["EndTime"];
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
            return info;
        }

        /// <summary>
        /// The three columns that CheckTables added are read with checks that handle a missing key
        /// or DBNull. The older columns are cast directly.
        /// </summary>
        private InfluxDBStorageInfo ParseStorageInfo(Dictionary<string, object> valuedic)
        {
            InfluxDBStorageInfo info = new InfluxDBStorageInfo();
            try
            {
                info.StorageID = (long)valuedic["ID"];
                info.SystemID = valuedic["SystemID"].ToString();
                info.SystemIDAlias = valuedic["SystemIDAlias"].ToString();
                // An empty alias is replaced by SystemID, so callers always get some alias to
                // show.
                if (string.IsNullOrEmpty(info.SystemIDAlias))
                {
                    info.SystemIDAlias = info.SystemID;
                }
                info.SystemSource = valuedic.ContainsKey("SystemSource") && valuedic["SystemSource"] != null && !(valuedic["SystemSource"] is DBNull)
                    ? valuedic["SystemSource"].ToString()
                    : string.Empty;
                info.SymInfo = (byte[])valuedic["SymbolInfo"];
                info.Layout = valuedic["Layout"].ToString();
                info.DataSize = (long)valuedic["DataSize"];
                info.Topic = valuedic["Topic"].ToString();
                info.Alias = valuedic["Alias"].ToString();
                info.RecordAutoID = (long)valuedic["RecordAutoID"];
                if (valuedic.ContainsKey("StreamType"))
                {
                    if (valuedic["StreamType"] != null && !(valuedic["StreamType"] is System.DBNull))
                    {
                        // SQLite returns integers as long, so the value is narrowed to int before
                        // the enum cast. A missing or NULL value gives stream type 0.
                        info.StreamType = (RecordingStreamType)(int)((long)valuedic["StreamType"]);
                    }
                    else
                    {
                        info.StreamType = 0;
                    }
                }
                else
                {
                    info.StreamType = 0;
                }
                // A missing or NULL logger stream type becomes an empty string, the same value
                // addStorage stores for null.
                info.LoggerStreamType = valuedic.ContainsKey("LoggerStreamType") && valuedic["LoggerStreamType"] != null && !(valuedic["LoggerStreamType"] is System.DBNull)
                    ? valuedic["LoggerStreamType"].ToString()
                    : string.Empty;
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
            return info;
        }

        /// <summary>
        /// Reads only the columns the V2 table has. The fields that are not set keep their defaults
        /// until the import in CheckTables fills them in through addStorage.
        /// </summary>
        private InfluxDBStorageInfo ParseStorageInfo_V2(Dictionary<string, object> valuedic)
        {
            InfluxDBStorageInfo info = new InfluxDBStorageInfo();
            try
            {
                info.StorageID = (long)valuedic["ID"];
                info.SystemID = valuedic["SystemID"].ToString();
                info.SystemIDAlias = valuedic["SystemIDAlias"].ToString();
                if (string.IsNullOrEmpty(info.SystemIDAlias))
                {
                    info.SystemIDAlias = info.SystemID;
                }
                info.SymInfo = (byte[])valuedic["SymbolInfo"];
                info.Layout = valuedic["Layout"].ToString();
                info.DataSize = (long)valuedic["DataSize"];
                info.Topic = valuedic["Topic"].ToString();
                info.Alias = valuedic["Alias"].ToString();
                info.RecordAutoID = (long)valuedic["RecordAutoID"];
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
            return info;
        }

        /// <summary>
        /// Latitude and Longitude must come back as double. ID must come back as long. Address must
        /// not be NULL, or ToString throws and the error is rethrown with the usual prefix.
        /// </summary>
        private LocationInfo ParseLocationInfo(Dictionary<string, object> valuedic)
        {
            try
            {
                return new LocationInfo((long)valuedic["ID"], valuedic["Address"].ToString(), (double)valuedic["Latitude"], (double)valuedic["Longitude"]);
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing data from SQLite" + e.Message);
            }
        }
        #endregion
    }
}
