/*
 * Keeps a catalog of storages, their records and their locations in a SQLite file named
 * StoreManager.db inside StorePath. The constructor calls Init, which opens one shared connection,
 * creates the three tables when they are missing and reads the record table's column types;
 * AddRecord depends on that schema, so inserts need a manager built with connect set to true.
 * Public Add, Find, Get, Update and Delete methods build SQL and pass it to a few private helpers
 * that hold one lock, bind every parameter as a string and swallow exceptions, so failures come
 * back as 0, null or default structs. Parse methods turn reader rows into the public structs and
 * rebuild absolute record paths from StorePath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using System.Globalization;


namespace TwinCAT.Analytics.StorageProvider.Storage
{
    #region interfaces + structs
    /// <summary>
    /// One row of tbl_Storage as filled by ParseStoreInfo.
    /// </summary>
    public struct DBStorageInfo
    {
        public long ID;
        public string Topic;
        /// <summary>
        /// Holds the Guid text that the Guid overloads of AddStorage and FindStorage produce with
        /// Guid.ToString(), so lookups match only when both sides use that same text form.
        /// </summary>
        public string SystemID;             //GUID
        public string Layout;                //GUID
        public string Alias;
        /// <summary>
        /// ParseStoreInfo sets this to SystemID when the stored value is empty or NULL, so it is
        /// never empty on a parsed row unless SystemID is too.
        /// </summary>
        public string SystemIDAlias;
        /// <summary>
        /// Next number that GetRecordAutoID hands out for this storage; AddStorage starts it at 1.
        /// </summary>
        public long RecordAutoID;
    }

    /// <summary>
    /// One row of tbl_StorageRecord, plus the storage and location rows it points to.
    /// </summary>
    public struct DBRecordStorageInfo
    {
        public long ID;
        public string Alias;
        public long CycleTime;
        public long DataSize;
        /// <summary>
        /// Foreign key into tbl_Storage; GetRecord uses it to fill Storage.
        /// </summary>
        public long StorageID;
        public double UtcOffset;
        /// <summary>
        /// Foreign key into tbl_Location; AddRecord defaults it to 0, which GetLocation finds no
        /// row for, leaving Location at its default.
        /// </summary>
        public long LocationID;

        /// <summary>
        /// Filled by both GetRecord overloads and by GetRecords(long), but left default by
        /// GetRecords(string).
        /// </summary>
        public DBStorageInfo Storage;
        public DBLocationInfo Location;
        /// <summary>
        /// Absolute after parsing: a relative value stored in the table is combined with StorePath
        /// in ParseRecordInfo.
        /// </summary>
        public string DataPath;             //Path of record / record file
    }

    /// <summary>
    /// One row of tbl_Location as filled by ParseLocationInfo.
    /// </summary>
    public struct DBLocationInfo
    {
        public long ID;
        public string Address;
        public double Latitude;
        public double Longitude;
    }

    #endregion

    /// <summary>
    /// Manages the stores and their records
    /// </summary>
    public class DBStoreManager
    {
        #region Constants

        /// <summary>
        /// Catalog file name, combined with StorePath in both Connect and Init.
        /// </summary>
        const string StoreManagerDB = "StoreManager.db";
        const string TableStorage = "tbl_Storage";
        const string TableStorageRec = "tbl_StorageRecord";
        const string TableLocation = "tbl_Location";

        #endregion

        #region Fields
        /// <summary>
        /// Single connection shared by every query; all access to it goes through methods that lock
        /// sqliteLock.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Column list of tbl_StorageRecord read once in Init; null when the manager was built with
        /// connect set to false.
        /// </summary>
        private Schema _tblStorageRecSchema;

        #endregion

        #region Constructors

        /// <summary>
        /// With relativePath true, record paths are stored relative to storePath and re-rooted on
        /// read.
        /// </summary>
        public DBStoreManager(string storePath, bool connect = true, bool relativePath = false)
        {
            StorePath = storePath;
            RelativePath = relativePath;
            Init(connect);
        }

        #endregion

        #region Properties

        public string StorePath { get; }
        public bool RelativePath { get; }
        /// <summary>
        /// True only when Init found no catalog file while StorePath already had subdirectories,
        /// meaning existing data is not yet listed; the next AddStorage call resets it to false.
        /// </summary>
        public bool StoreRescan { get; private set; }
        #endregion

        #region Methods

        #region Connections

        public void Connect()
        {
            _connection = new SQLiteConnection("Data Source=" + Path.Combine(StorePath, StoreManagerDB) + "; PRAGMA synchronous = OFF;");
            _connection.Open();
        }

        public void Disconnect()
        {
            // Close and Dispose leave _connection unusable; Connect must run again to create and
            // open a fresh one.
            _connection.Close();
            _connection.Dispose();
        }


        #endregion

        #region Insert

        /// <summary>
        /// Guids are turned into their default text form so they compare equal to what
        /// FindStorage(Guid, ...) searches for.
        /// </summary>
        public long AddStorage(string topic, Guid systemID, Guid layout, string alias, string systemIDAlias)
        {
            return AddStorage(topic, systemID.ToString(), layout.ToString(), alias, systemIDAlias);
        }


        public long AddStorage(string topic, string systemID, string layout, string alias, string systemIDAlias)
        {
            // Adding a storage counts as handling the pending rescan signal set by Init.
            StoreRescan = false;
            string sql = "INSERT INTO tbl_Storage (SystemID, Layout, Alias, Topic, SystemIDAlias, RecordAutoID) VALUES (@p1, @p2, @p3, @p4, @p5, 1)";
            Execute(sql, new KeyValuePair<string, string>("@p1", systemID), new KeyValuePair<string, string>("@p2", layout), new KeyValuePair<string, string>("@p3", alias), new KeyValuePair<string, string>("@p4", topic), new KeyValuePair<string, string>("@p5", systemIDAlias));

            // last_insert_rowid returns the ID of the row just inserted on this connection; when
            // the insert failed or the connection is closed, the result is 0.
            return Select_Int64("select last_insert_rowid()", 0);
        }

        /// <summary>
        /// Inserts, then reads the new row back so the caller gets the stored values, including the
        /// SystemIDAlias fallback.
        /// </summary>
        public void AddStorage(string topic, string systemID, string layout, string alias, string systemIDAlias, out DBStorageInfo storage)
        {
            long storeID = AddStorage(topic, systemID, layout, alias, systemIDAlias);
            storage = GetStorage(storeID);
        }



        public long AddLocation(string address, double latitude = 0.0, double longitude = 0.0)
        {
            string sql = "INSERT INTO tbl_Location (Latitude, Longitude, Address) VALUES (@p1, @p2, @p3)";
            // Coordinates are formatted with the invariant culture, so the text is numeric on
            // every culture.
            Execute(sql, new KeyValuePair<string, string>("@p1", latitude.ToString(CultureInfo.InvariantCulture)), new KeyValuePair<string, string>("@p2", longitude.ToString(CultureInfo.InvariantCulture)), new KeyValuePair<string, string>("@p3", address));
            // Returns the new location's ID, or 0 when nothing was inserted.
            return Select_Int64("select last_insert_rowid()", 0);
        }

        public void AddLocation(string address, double latitude, double longitude, out DBLocationInfo location)
        {
            long locationID = AddLocation(address, latitude, longitude);
            // Reads the inserted row back as a struct; on failure the struct is default.
            location = GetLocation(locationID);
        }

        /// <summary>
        /// Returns the new record ID or 0; dataPath is stored as given unless RelativePath is set.
        /// </summary>
        public long AddRecord(string dataPath, string alias, long cycleTime, long dataSize, long storageID, double utcOffset = 0.0, long locationID = 0)
        {
            string path = dataPath;

            if (RelativePath)
            {
                // For example, StorePath C:\Store and dataPath C:\Store\Sys\rec1 are stored as
                // Sys\rec1.
                path = CreateRelativePath(StorePath, dataPath);
            }

            string offset = utcOffset.ToString();

            // CREATE TABLE IF NOT EXISTS keeps an existing table's columns, so UTC_Offset may be
            // declared with another type than REAL; the schema read in Init tells which text form
            // to send. The indexer returns a default item with a null TypeName when the column is
            // missing, which keeps the double text.
            if (_tblStorageRecSchema["UTC_Offset"].TypeName == "Int32")
            {
                // Convert.ToInt32 rounds to the nearest integer with halves going to the even
                // value, so 1.5 is stored as 2 and 2.5 as 2.
                offset = Convert.ToInt32(utcOffset).ToString();
            }

            string sql = $"INSERT INTO tbl_StorageRecord (Alias, CycleTime, DataSize, StorageID, UTC_Offset, LocationID, Path) VALUES (@p1, @p2, @p3, @p4, @p5, @p6, @p7)";
            // Every value is bound as text; SQLite's column affinity turns numeric text into
            // INTEGER or REAL when the column is declared that way.
            Execute(sql, new KeyValuePair<string, string>("@p1", alias), new KeyValuePair<string, string>("@p2", cycleTime.ToString()), new KeyValuePair<string, string>("@p3", dataSize.ToString()), new KeyValuePair<string, string>("@p4", storageID.ToString()), new KeyValuePair<string, string>("@p5", offset), new KeyValuePair<string, string>("@p6", locationID.ToString()), new KeyValuePair<string, string>("@p7", path));
            return Select_Int64("select last_insert_rowid()", 0);
        }

        public void AddRecord(string dataPath, string alias, long cycleTime, long dataSize, long storageID, double utcOffset, long locationID, out DBRecordStorageInfo record)
        {
            long recordID = AddRecord(dataPath, alias, cycleTime, dataSize, storageID, utcOffset, locationID);
            // Reads the row back together with its storage and location.
            record = GetRecord(recordID);
        }

        #endregion

        #region Find

        /// <summary>
        /// Same Guid text form as AddStorage(Guid, ...), so a storage added through one overload is
        /// found through the other.
        /// </summary>
        public long FindStorage(string topic, Guid systemID, Guid layout, string alias = null, string systemIDAlias = null)
        {
            return FindStorage(topic, systemID.ToString(), layout.ToString(), alias, systemIDAlias);
        }

        /// <summary>
        /// Despite its name this is find-or-create: it always returns a storage ID, inserting a new
        /// row when no match exists. Null alias or systemIDAlias drops that column from the match,
        /// so FindStorage(t, s, l) finds any storage with that system, layout and topic whatever
        /// its aliases.
        /// </summary>
        public long FindStorage(string topic, string systemID, string layout, string alias = null, string systemIDAlias = null)
        {
            long result = 0;
            try
            {
                if (systemIDAlias is null)
                {
                    if (alias is null)
                    {
                        // Select_Int64 returns 0 when no row matches, which the check below treats
                        // as not found.
                        result = Select_Int64($"SELECT ID FROM {TableStorage} WHERE SystemID = @p1 AND Layout = @p2 AND Topic = @p3", 0, new KeyValuePair<string, string>("@p1", systemID), new KeyValuePair<string, string>("@p2", layout), new KeyValuePair<string, string>("@p3", topic));
                    }
                    else
                    {
                        result = Select_Int64($"SELECT ID FROM {TableStorage} WHERE SystemID = @p1 AND Layout = @p2 AND Topic = @p3 AND Alias = @p5", 0, new KeyValuePair<string, string>("@p1", systemID), new KeyValuePair<string, string>("@p2", layout), new KeyValuePair<string, string>("@p3", topic), new KeyValuePair<string, string>("@p5", alias));
                    }
                }
                else
                {
                    if (alias is null)
                    {
                        result = Select_Int64($"SELECT ID FROM {TableStorage} WHERE SystemID = @p1 AND Layout = @p2 AND Topic = @p3 AND SystemIDAlias = @p4", 0, new KeyValuePair<string, string>("@p1", systemID), new KeyValuePair<string, string>("@p2", layout), new KeyValuePair<string, string>("@p3", topic), new KeyValuePair<string, string>("@p4", systemIDAlias));
                    }
                    else
                    {
                        result = Select_Int64($"SELECT ID FROM {TableStorage} WHERE SystemID = @p1 AND Layout = @p2 AND Topic = @p3 AND SystemIDAlias = @p4 AND Alias = @p5", 0, new KeyValuePair<string, string>("@p1", systemID), new KeyValuePair<string, string>("@p2", layout), new KeyValuePair<string, string>("@p3", topic), new KeyValuePair<string, string>("@p4", systemIDAlias), new KeyValuePair<string, string>("@p5", alias));
                    }
                }
            }
            catch { }

            // IDs start at 1, so 0 means no match; the new row keeps the aliases exactly as
            // passed, including null.
            if (result <= 0)
            {
                result = AddStorage(topic, systemID, layout, alias, systemIDAlias);
            }
            return result;
        }

        /// <summary>
        /// Also find-or-create. With an address the match is on Address alone and the coordinates
        /// are ignored: FindLocation("Hall 1", 1, 2) followed by FindLocation("Hall 1", 3, 4)
        /// returns the same ID, and that row keeps latitude 1 and longitude 2.
        /// </summary>
        public long FindLocation(string address, double latitude = 0.0, double longitude = 0.0)
        {
            long result = 0;
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    // Without an address the row is matched on exact coordinate equality.
                    result = Select_Int64($"SELECT ID FROM {TableLocation} WHERE Latitude = {latitude} AND Longitude = {longitude}", 0);
                }
                else
                {
                    result = Select_Int64($"SELECT ID FROM {TableLocation} WHERE Address = @p1", 0, new KeyValuePair<string, string>("@p1", address));
                }
            }
            catch { }

            if (result <= 0)
            {
                // The insert uses the coordinates given even when the address is empty.
                result = AddLocation(address, latitude, longitude);
            }
            return result;
        }

        #endregion

        #region Get

        /// <summary>
        /// Returns a default struct with ID 0 when no row has this ID or the query fails.
        /// </summary>
        public DBStorageInfo GetStorage(long storageID)
        {
            return SelectFirst($"SELECT * FROM {TableStorage} WHERE ID = {storageID}", ParseStoreInfo);
        }

        public DBLocationInfo GetLocation(long locationID)
        {
            return SelectFirst($"SELECT * FROM {TableLocation} WHERE ID = {locationID}", ParseLocationInfo);
        }

        /// <summary>
        /// The nested lookups run even when the record is missing; with StorageID and LocationID at
        /// 0 they also return default structs.
        /// </summary>
        public DBRecordStorageInfo GetRecord(long recordID)
        {
            var record = SelectFirst($"SELECT * FROM {TableStorageRec} WHERE ID = {recordID}", ParseRecordInfo);
            record.Storage = GetStorage(record.StorageID);
            record.Location = GetLocation(record.LocationID);
            return record;
        }

        /// <summary>
        /// Matches Path exactly against storePath, so in RelativePath mode the argument must be in
        /// the stored relative form and not the absolute DataPath returned by the parse.
        /// </summary>
        public DBRecordStorageInfo GetRecord(string storePath)
        {
            var record = SelectFirst($"SELECT * FROM {TableStorageRec} WHERE Path = @p1", ParseRecordInfo, new KeyValuePair<string, string>("@p1", storePath));
            record.Storage = GetStorage(record.StorageID);
            record.Location = GetLocation(record.LocationID);
            return record;
        }

        /// <summary>
        /// Reads the storage's counter, writes it back plus one and returns the old value: a new
        /// storage starts at 1, so the first call returns 1 and stores 2, the next returns 2. A
        /// missing storage gives 0, and the update then writes 1 to no row.
        /// </summary>
        public long GetRecordAutoID(long storageID)
        {
            long result = Select_Int64($"SELECT RecordAutoID FROM {TableStorage} WHERE ID = {storageID}", "RecordAutoID");
            Execute($"UPDATE {TableStorage} SET RecordAutoID = {result + 1} WHERE ID = {storageID}");
            return result;
        }



        #endregion

        #region GetItems
        public IEnumerable<DBStorageInfo> GetStorages()
        {
            // Lazy: the query runs, and the lock is held, only while the caller enumerates.
            return SelectAll("SELECT * FROM tbl_Storage ORDER BY ID", ParseStoreInfo);
        }

        /// <summary>
        /// Lazy iterator that first reads only the matching IDs, then calls GetRecord for each, so
        /// every record costs three more queries but comes with Storage and Location filled.
        /// </summary>
        public IEnumerable<DBRecordStorageInfo> GetRecords(long storageID)
        {
            foreach (var item in SelectAll($"SELECT ID FROM {TableStorageRec} WHERE StorageID = {storageID} ORDER BY ID", ParseLong))
            {
                yield return GetRecord(item);
            }
        }

        public IEnumerable<DBRecordStorageInfo> GetRecords(string storePath)
        {
            // LIKE with a trailing % returns every record whose Path starts with storePath; these
            // rows do not get Storage or Location filled.
            return SelectAll($"SELECT * FROM {TableStorageRec} WHERE Path like @p1 ORDER BY ID", ParseRecordInfo, new KeyValuePair<string, string>("@p1", storePath + "%"));
        }

        #endregion

        #region Delete

        /// <summary>
        /// Records go first so that no record rows are left pointing at a removed storage ID;
        /// location rows are not touched.
        /// </summary>
        public void DeleteStorage(long storageID)
        {
            Execute($"DELETE FROM {TableStorageRec} WHERE StorageID = {storageID}");
            Execute($"DELETE FROM {TableStorage} WHERE ID = {storageID}");
        }


        public void DeleteRecord(long recordID)
        {
            Execute($"DELETE FROM {TableStorageRec} WHERE ID = {recordID}");
        }


        /// <summary>
        /// Converts newPath the same way AddRecord does, so the stored form matches the
        /// RelativePath setting, then returns the reloaded record.
        /// </summary>
        public DBRecordStorageInfo UpdateRecordPath(long recordID, string newPath)
        {
            string path = newPath;

            if (RelativePath)
            {
                path = CreateRelativePath(StorePath, newPath);
            }

            Execute($"UPDATE {TableStorageRec} SET Path = @p1 WHERE ID = {recordID}", new KeyValuePair<string, string>("@p1", path));
            return  GetRecord(recordID);
        }

        #endregion

        #region Misc

        /// <summary>
        /// 0 means no records, or a failed query.
        /// </summary>
        public long GetRecordCount(long storageID)
        {
            return Select_Int64($"SELECT COUNT(ID) FROM {TableStorageRec} WHERE StorageID = {storageID}", 0);
        }

        #endregion

        #region Init + Utils

        /// <summary>
        /// With connect false nothing is opened and the schema stays null, so only construction
        /// succeeds; queries then find no open connection.
        /// </summary>
        private void Init(bool connect)
        {
            if (connect)
            {
                bool initCheck = false;

                // Checked before Connect and CreateTables, since they write the catalog file and
                // the check would then always be false.
                if (!File.Exists(Path.Combine(StorePath, StoreManagerDB)))
                {
                    initCheck = true;
                }

                Connect();
                CreateTables();
                // Must follow CreateTables so the record table exists when its schema is read.
                _tblStorageRecSchema = GetTableSchema(TableStorageRec);

                if (initCheck == true)
                {
                    DirectoryInfo info = new DirectoryInfo(StorePath);
                    // A fresh catalog next to existing subdirectories signals that data on disk is
                    // not yet listed in the catalog.
                    StoreRescan = info.EnumerateDirectories().Count()>0;
                }
            }
        }

        /// <summary>
        /// Builds the path of absolutePath relative to masterPath through Uri, with the separator
        /// of the current platform.
        /// </summary>
        private string CreateRelativePath(string masterPath, string absolutePath)
        {
            string extension = "";

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Without a trailing separator Uri treats the last segment as a file, and
                // MakeRelativeUri would produce paths relative to the parent folder, such as
                // Store/Sys/rec1 instead of Sys/rec1.
                if (!masterPath.EndsWith("\\"))
                {
                    extension = "\\";
                }
            }
            else
            {
                if (!masterPath.EndsWith("/"))
                {
                    extension = "/";
                }
            }

            Uri masterUri = new Uri(masterPath + extension);
            var relativeUri = masterUri.MakeRelativeUri(new Uri(absolutePath));

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // MakeRelativeUri gives forward slashes and escaped characters; unescaping turns
                // sequences like %20 back into spaces and the Replace restores Windows separators.
                return Uri.UnescapeDataString(relativeUri.OriginalString).Replace("/", "\\");
            }
            else
            {
                return Uri.UnescapeDataString(relativeUri.OriginalString);
            }
        }

        /// <summary>
        /// Creation order does not matter, since no foreign key constraints are declared; IDs are
        /// INTEGER PRIMARY KEY and thus SQLite row ids.
        /// </summary>
        private void CreateTables()
        {
            CreateTable(TableLocation, "ID INTEGER PRIMARY KEY NOT NULL", "Latitude REAL", "Longitude REAL", "Address TEXT");
            CreateTable(TableStorage, "ID INTEGER PRIMARY KEY NOT NULL", "SystemID TEXT", "Layout TEXT", "Alias TEXT", "Topic TEXT", "SystemIDAlias TEXT", "RecordAutoID INTEGER");
            CreateTable(TableStorageRec, "ID INTEGER PRIMARY KEY NOT NULL", "Path TEXT", "Alias TEXT", "CycleTime INTEGER", "DataSize INTEGER", "UTC_Offset REAL", "StorageID INTEGER", "LocationID INTEGER");
        }

        private void CreateTable(string table, params string[] columns)
        {
            // IF NOT EXISTS leaves an existing table and its columns as they are.
            Execute($"CREATE TABLE IF NOT EXISTS {table} ({string.Join(", ", columns)})");
        }

        /// <summary>
        /// Runs a query limited to one row only to get its column metadata, and returns null when
        /// the reader gives no schema table.
        /// </summary>
        private Schema GetTableSchema(string table)
        {
            string sql = "SELECT * FROM \"" + table + "\" LIMIT 1";
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                using (var schemaTable = reader.GetSchemaTable())
                {
                    if (schemaTable is not null)
                    {
                        Schema schema = new Schema();
                        for (int index = 0; index < schemaTable.Rows.Count; index++)
                        {
                            SchemaItem item = new SchemaItem();
                            // Each value is read by position in the schema row and skipped when it
                            // is DBNull, leaving the field at its default; the positions used are
                            // 0 for the name, 12 for the .NET type, 2 for the length and 17 for
                            // read-only.
                            if ((schemaTable.Rows[index].ItemArray[0] is not null) && (schemaTable.Rows[index].ItemArray[0].GetType().Name!="DBNull"))
                            {
                                item.ColumnName = schemaTable.Rows[index].ItemArray[0].ToString();
                            }
                            if ((schemaTable.Rows[index].ItemArray[12] is not null) && (schemaTable.Rows[index].ItemArray[12].GetType().Name != "DBNull"))
                            {
                                // The value at this position is cast to Type, and only its short
                                // name such as Int32 or Double is kept for AddRecord's check.
                                item.TypeName = ((Type)(schemaTable.Rows[index].ItemArray[12])).Name;
                            }
                            if ((schemaTable.Rows[index].ItemArray[2] is not null) && (schemaTable.Rows[index].ItemArray[2].GetType().Name != "DBNull"))
                            {
                                item.Length = Convert.ToInt32(schemaTable.Rows[index].ItemArray[2]);
                            }
                            if ((schemaTable.Rows[index].ItemArray[17] is not null) && (schemaTable.Rows[index].ItemArray[17].GetType().Name != "DBNull"))
                            {
                                item.IsReadOnly = (bool)(schemaTable.Rows[index].ItemArray[17]);
                            }                                                       
                            schema.Add(item);
                        }

                        return schema;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts int or long values; null, DBNull and any other type give 0, which the callers
        /// treat as not found.
        /// </summary>
        private long Select_Int64(string sql, string column)
        {
            var value = ExecuteReader(sql, column);
            if (value is int)
            {
                return (int)value;
            }
            if (value is long)
            {
                return (long)value;
            }

            return 0;
        }

        private long Select_Int64(string sql, int column, params KeyValuePair<string, string>[] para)
        {
            var value = ExecuteReader(sql, column, para);
            if (value is int)
            {
                return (int)value;
            }
            if (value is long)
            {
                return (long)value;
            }

            return 0;
        }

        /// <summary>
        /// Narrowing cast: values outside the int range wrap instead of failing.
        /// </summary>
        private int Select_Int32(string sql, string column)
        {
            return (int)Select_Int64(sql, column);
        }

        private int Select_Int32(string sql, int column)
        {
            return (int)Select_Int64(sql, column);
        }

        /// <summary>
        /// Returns null when there is no row or the query failed; a NULL column gives an empty
        /// string, since DBNull converts to one.
        /// </summary>
        private string Select_String(string sql, string column)
        {
            var value = ExecuteReader(sql, column);
            if (value is not null)
            {
                return value.ToString();
            }

            return null;
        }

        private string Select_String(string sql, int column)
        {
            var value = ExecuteReader(sql, column);
            if (value is not null)
            {
                return value.ToString();
            }

            return null;
        }
        #endregion

        #region SQLite

        /// <summary>
        /// Serialises all commands on the shared connection; Monitor locks are re-entrant, so
        /// GetRecords(long) can call GetRecord while its own enumeration still holds the lock.
        /// </summary>
        private object sqliteLock = new();

#nullable enable annotations
        /// <summary>
        /// Iterator: nothing runs until enumeration, and the lock and reader stay held until the
        /// caller finishes or disposes the enumerator. A closed connection yields no items, and
        /// exceptions are not caught here.
        /// </summary>
        private IEnumerable<T> SelectAll<T>(string sql, Func<SQLiteDataReader, T> parseFunction, params KeyValuePair<string, string>[] para)
        {
            lock (sqliteLock)
            {
                if (_connection.State == System.Data.ConnectionState.Open)
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, _connection))
                    {
                        // Each value is bound as a string under its name, so numbers reach SQLite
                        // as text.
                        for (int i = 0; i < para.Count(); i++)
                        {
                            command.Parameters.AddWithValue(para[i].Key, para[i].Value);
                        }
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                yield return parseFunction(reader);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns the first row parsed, or default(T) when no row exists or anything throws,
        /// including a parse cast on an unexpected column type; there is no connection state check,
        /// so a closed connection also ends in default.
        /// </summary>
        private T? SelectFirst<T>(string sql, Func<SQLiteDataReader, T> parseFunction, params KeyValuePair<string, string>[] para)
        {
            lock (sqliteLock)
            {
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, _connection))
                    {
                        for (int i = 0; i < para.Count(); i++)
                        {
                            command.Parameters.AddWithValue(para[i].Key, para[i].Value);
                        }
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return parseFunction(reader);
                            }
                        }
                    }
                }
                catch (Exception) { }
                return default;
            }

        }
#nullable restore

        /// <summary>
        /// Runs a statement without results; a closed connection or any error is ignored, so
        /// callers cannot tell whether a write happened.
        /// </summary>
        private void Execute(string sql, params KeyValuePair<string, string>[]? para)
        {
            lock (sqliteLock)
            {
                try
                {
                    if (_connection.State == System.Data.ConnectionState.Open)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, _connection))
                        {
                            for (int i = 0; i <para.Count(); i++)
                            {
                                cmd.Parameters.AddWithValue(para[i].Key, para[i].Value);
                            }
                            cmd.ExecuteNonQuery();

                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns the named column of the first row, or null when there is no row, no open
        /// connection or an error.
        /// </summary>
        private object? ExecuteReader(string sql, string column)
        {
            lock (sqliteLock)
            {
                try
                {
                    if (_connection.State == System.Data.ConnectionState.Open)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, _connection))
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    return reader[column];
                                }
                            }
                        }
                    }
                }
                catch (Exception){}
                return null;
            }
        }

        /// <summary>
        /// Same as the string overload but reads the column by position and binds parameters first.
        /// </summary>
        private object? ExecuteReader(string sql, int column, params KeyValuePair<string, string>[] para)
        {
            lock (sqliteLock)
            {
                try
                {
                    if (_connection.State == System.Data.ConnectionState.Open)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, _connection))
                        {
                            for (int i = 0; i < para.Count(); i++)
                            {
                                cmd.Parameters.AddWithValue(para[i].Key, para[i].Value);
                            }
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    return reader[column];
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
                return null;
            }
        }


        #endregion

        #region SQLiteHelper

        /// <summary>
        /// Column 0 must hold an INTEGER; SQLite integers come back as long.
        /// </summary>
        private long ParseLong(SQLiteDataReader reader)
        {
            return (long)reader[0];
        }

        private DBRecordStorageInfo ParseRecordInfo(SQLiteDataReader reader)
        {
            var info = new DBRecordStorageInfo();
            info.ID = (long)reader["ID"];

            info.DataPath = reader["Path"].ToString();

            // Relative paths, as stored in RelativePath mode, are re-rooted on StorePath: Sys\rec1
            // becomes C:\Store\Sys\rec1 when StorePath is C:\Store.
            if (!Path.IsPathRooted(info.DataPath))
            {
                info.DataPath = Path.Combine(StorePath, info.DataPath);
            }

            info.Alias = reader["Alias"].ToString();
            info.CycleTime = (long)reader["CycleTime"];
            info.DataSize = (long)reader["DataSize"];
            // UTC_Offset may arrive as double or as Int32, depending on the column's declared
            // type; any other type leaves the offset at 0.
            if (reader["UTC_Offset"] is double)
            {
                info.UtcOffset = (double)reader["UTC_Offset"];
            }
            else if (reader["UTC_Offset"] is Int32)
            {
                info.UtcOffset = (Int32)reader["UTC_Offset"];
            }
            info.StorageID = (long)reader["StorageID"];
            info.LocationID = (long)reader["LocationID"];
            return info;

        }

        private DBStorageInfo ParseStoreInfo(SQLiteDataReader reader)
        {
            var info = new DBStorageInfo();
            info.ID = (long)reader["ID"];
            info.SystemID = reader["SystemID"].ToString();
            info.Layout = reader["Layout"].ToString();
            info.Alias = reader["Alias"].ToString();
            info.Topic = reader["Topic"].ToString();
            info.SystemIDAlias = reader["SystemIDAlias"].ToString();
            // Falls back to SystemID so callers always have a display name; a NULL column reads as
            // an empty string here.
            if(string.IsNullOrEmpty(info.SystemIDAlias))
            {
                info.SystemIDAlias = info.SystemID;
            }
            info.RecordAutoID = (long)reader["RecordAutoID"];
            return info;
        }

        private DBLocationInfo ParseLocationInfo(SQLiteDataReader reader)
        {
            // Both coordinates are cast directly to double.
            return new DBLocationInfo()
            {
                ID = (long)reader["ID"],
                Latitude = (double)reader["Latitude"],
                Longitude = (double)reader["Longitude"],
                Address = reader["Address"].ToString(),
            };


        }

        #endregion

        #region schema

        /// <summary>
        /// Column list of one table, looked up by column name.
        /// </summary>
        private class Schema
        {
            private List<SchemaItem> _ItemList = new List<SchemaItem>();
            
            public void Add(SchemaItem item)
            {
                _ItemList.Add(item);
            }
            /// <summary>
            /// Returns the first item with this exact name, or a default SchemaItem with null
            /// fields when none matches.
            /// </summary>
            public SchemaItem this[string column]
            {
                get
                {
                    return _ItemList.FirstOrDefault(i => i.ColumnName == column);
                }
            }
        }

        /// <summary>
        /// Holds one column's metadata as read by GetTableSchema; any field whose source value was
        /// DBNull keeps its default.
        /// </summary>
        private struct SchemaItem
        {
            public string ColumnName;
            public string TypeName;
            public int Length;
            public bool IsReadOnly;
        }
        #endregion

        #endregion
    }
}
