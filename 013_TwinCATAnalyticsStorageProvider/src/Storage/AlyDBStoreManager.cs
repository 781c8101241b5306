namespace TwinCAT.Analytics.StorageProvider.Storage;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.StorageManager;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;

/// <summary>
/// A concrete implementation of the SQLiteStoreManager that forms a layer
/// between the offline data handler and the external SQLite database used
/// for storing and retrieval of historical recording information.
/// </summary>
public class AlyDBStoreManager : SQLiteStoreManager
{
    private const string TableStorage = "tbl_Storage";
    private const string TableStorageRec = "tbl_StorageRecord";
    private const string TableLocation = "tbl_Location";

    /// <summary>Constructs a new object of type AlyDBStoreManager</summary>
    /// <param name="storePath">Path to the folder containing the database file</param>
    /// <param name="relativePath">Sets whether record paths are stored relative to the store path</param>
    public AlyDBStoreManager(string storePath, bool relativePath = false)
        : base("AlyFileStore", storePath)
    {
        this.StorePath = storePath;
        this.RelativePath = relativePath;
        // DatabaseExists is read before Connect, because Connect creates the file and the check
        // would then always be true.
        this.NewCreated = !this.DatabaseExists;
        this.Connect();
    }

    /// <summary>The full path of the database</summary>
    public string StorePath { get; }

    /// <summary>The value set if the store is newly created</summary>
    public bool NewCreated { get; private set; }

    /// <summary>The parameter indicating whether to hold path as relative one</summary>
    public bool RelativePath { get; }

    #region Public interface

    /// <summary>Connects to the database, or creates it if it hasn't already been created</summary>
    public override void Connect()
    {
        base.Connect();
    }

    /// <summary>Disconnects from the sqlite database</summary>
    public override void Disconnect()
    {
        base.Disconnect();
    }


    /// <summary>AddStorage</summary>
    /// <param name="topic">topic must not be null</param>
    /// <param name="systemID">system Id must not be null</param>
    /// <param name="layout">layout must not be be used as for filename.</param>
    /// <param name="datasize">datasize must be >= 0</param>
    /// <param name="alias">alias can be null</param>
    /// <param name="systemIDAlias">systemIDAlias can be null</param>
    protected long AddStorage(string topic, Guid systemID, Guid layout, Int64 datasize, string? alias, string? systemIDAlias,
                            RecordingStreamType streamType, string? loggerStreamType, string source = "")
    {
        return this.AddStorage(topic, systemID.ToString(), layout.ToString(), datasize, alias, systemIDAlias, streamType, loggerStreamType, source);
    }


    /// <summary>AddStorage</summary>
    /// <param name="topic">topic must not be null</param>
    /// <param name="systemID">system Id must not be null</param>
    /// <param name="layout">layout must not be be used as for filename.</param>
    /// <param name="datasize">datasize must be >= 0</param>
    /// <param name="alias">alias can be null</param>
    /// <param name="systemIDAlias">systemIDAlias can be null</param>
    protected long AddStorage(string topic, string systemID, string layout, Int64 datasize, string? alias, string? systemIDAlias,
                                RecordingStreamType streamType, string? loggerStreamType, string source = "")
    {
        // Once a storage exists, the store is no longer reported as newly created.
        this.NewCreated = false;
        return this.Insert(
                            TableStorage,
                            new List<(string column, SQLiteHandling.supportedTypes type, object value)>()
                                {
                                ("SystemID",        supportedTypes._string, systemID),
                                ("Layout",          supportedTypes._string, layout),
                                ("Alias",           supportedTypes._string, alias),
                                ("Topic",           supportedTypes._string, topic),
                                ("DataSize",        supportedTypes._long, datasize),
                                ("SystemIDAlias",   supportedTypes._string, systemIDAlias),
                                ("SystemSource",    supportedTypes._string, source ?? string.Empty),
                                ("RecordAutoID",    supportedTypes._string, "1"),
                                ("StreamType",      supportedTypes._long, streamType),
                                ("LoggerStreamType", supportedTypes._string, loggerStreamType ?? string.Empty)
                                }
                        );
    }


    /// <summary>AddStorage</summary>
    /// <param name="topic">topic must not be null</param>
    /// <param name="systemID">system Id must not be null</param>
    /// <param name="layout">layout must not be be used as for filename.</param>
    /// <param name="datasize">datasize must be >= 0</param>
    /// <param name="alias">alias can be null</param>
    /// <param name="systemIDAlias">systemIDAlias can be null</param>
    /// <param name="storage">returns the newly inserted storage</param>
    protected void AddStorage(string topic, string systemID, string layout, Int64 datasize, string? alias, string? systemIDAlias,
                                RecordingStreamType streamType, string? loggerStreamType, out AlyDBStorageInfo storage, string source = "")
    {
        // The new row is read back by its ID, so the returned info holds the values as stored,
        // including RecordAutoID.
        var newStoreID = this.AddStorage(topic, systemID, layout, datasize, alias, systemIDAlias, streamType, loggerStreamType, source);
        storage = this.GetStorage(newStoreID);
    }


    /// <summary>AddLocation</summary>
    /// <param name="address">address can be null.</param>
    /// <param name="latitude">latitude must be >= 0 and <= 90</param>
    /// <param name="longitude">longitude must be >= 0 and <= 180</param>
    /// <returns>AddLocation</returns>
    protected long AddLocation(string? address, double latitude = 0, double longitude = 0)
    {
        return this.Insert(
                           TableLocation,
                            new List<(string column, SQLiteHandling.supportedTypes type, object value)>()
                                {
                                ("Latitude", supportedTypes._double, latitude),
                                ("Longitude", supportedTypes._double, longitude),
                                ("Address", supportedTypes._string, address)
                                }
                        );
    }


    /// <summary>AddLocation</summary>
    /// <param name="address">address can be null.</param>
    /// <param name="latitude">latitude must be >= 0 and <= 90</param>
    /// <param name="longitude">longitude must be >= 0 and <= 180</param>
    /// <param name="location">returns the newly inserted location</param>
    protected void AddLocation(string? address, double latitude, double longitude, out LocationInfo location)
    {
        // The new row is read back by its ID, so the returned info holds the stored values.
        var newLocationID = this.AddLocation(address, latitude, longitude);
        location = this.GetLocation(newLocationID);
    }


    /// <summary>Fills the tbl_StorageRecord table with a new record, based on the parameters.</summary>
    /// <param name="dataPath">path to files. if it is relative path, it will be combined with master path. Must not be null</param>
    /// <param name="alias">alias must not be null</param>
    /// <param name="cycleTime">must be >= 0</param>
    /// <param name="dataSize">must be >= 0</param>
    /// <param name="utcOffset"> accepted values are between: -12 - 12 only integer</param>
    /// <param name="storageID">must exist in the DB already, it is a foreign key that refereces tbl_Storage.ID.</param>
    /// <param name="locationID">defaults to 0, indicating that location information was not supplied.
    /// The constraint here would accept any positive 64-bit integer since the tbl_Location.ID
    /// that it holds a foreign key to is unique and positive (SQLite rowIDs are always positive).</param>
    /// <returns>returns the unique ID of the newly inserted tbl_StorageRecord entry</returns>
    public long AddRecord(string dataPath, string alias, Int64 cycleTime, Int64 dataSize, Int64 storageID, double utcOffset = 0, Int64 locationID = 0)
    {
        string finalPath = dataPath;
        // Only newly added and updated paths are made relative. Rows written earlier keep their
        // absolute form, which ParseRecordInfo still accepts because rooted paths are left alone.
        if (this.RelativePath)
        {
            // os-independent path is set only on add.
            finalPath = this.CreateRelativePath(this.StorePath, dataPath);
        }

        var newStoreID = this.Insert(
                            TableStorageRec,
                            new List<(string column, SQLiteHandling.supportedTypes type, object value)>()
                                {
                                ("Alias",       supportedTypes._string, alias),
                                ("CycleTime",   supportedTypes._long, cycleTime),
                                ("StorageID",   supportedTypes._long, storageID),
                                ("UTC_Offset",  supportedTypes._double, utcOffset),
                                ("LocationID",  supportedTypes._long, locationID),
                                ("Path",        supportedTypes._string, finalPath),
                                }
                        );

        // When Insert returns 0 the path is looked up instead and that record's ID is reused. If
        // that lookup throws too, 0 is returned, and callers must treat 0 as "no record".
        if (newStoreID == 0)
        {
            try
            {
                // The lookup uses finalPath, the relative form when RelativePath is set, because
                // that is the form stored in the Path column.
                newStoreID = this.GetRecord(finalPath).ID;
            }
            catch
            {
                newStoreID = 0;
            }
        }

        return newStoreID;
    }


    /// <summary>
    /// Returns the ID of a matching storage, or adds one. The Guids are passed on in their default
    /// string form.
    /// </summary>
    public long FindStorage(string topic, Guid systemID, Guid layout, Int64 datasize,
                            RecordingStreamType streamType, string? loggerStreamType,
                            string? alias = null, string? systemIDAlias = null, string source = "")
    {
        return this.FindStorage(topic, systemID.ToString(), layout.ToString(), datasize, streamType, loggerStreamType, alias, systemIDAlias, source);
    }


    /// <summary>
    /// Same as the overload below, with the created flag thrown away.
    /// </summary>
    public long FindStorage(string topic, string systemID, string layout, Int64 datasize,
                            RecordingStreamType streamType,
                            string? loggerStreamType,
                            string? alias = null, string? systemIDAlias = null, string source = "")
    {
        bool created;
        return this.FindStorage(topic, systemID, layout, datasize, streamType, loggerStreamType, out created, alias, systemIDAlias, source);
    }


    /// <summary>
    /// Finds a storage by SystemID, Layout, Topic and DataSize, narrowed by alias and source when
    /// given. If none is found, one is added.
    /// </summary>
    public long FindStorage(string topic, string systemID, string layout, Int64 datasize,
                            RecordingStreamType streamType, string? loggerStreamType,
                            out bool wasCreated,
                            string? alias = null, string? systemIDAlias = null, string source = "")
    {
        wasCreated = false;
        var storeID = 0L;

        try
        {
            List <(string name, supportedTypes type, object value)> parameters =
            [
                ("@systemID",   supportedTypes._string, systemID),
                ("@layout",     supportedTypes._string, layout),
                ("@topic",      supportedTypes._string, topic),
                ("@datasize",   supportedTypes._long, datasize),
            ];

            // Alias and SystemIDAlias narrow the match only when they are non-null. With null they
            // match any value, including rows that store NULL.
            string whereClause = $"SystemID = @systemID AND Layout = @layout AND Topic = @topic AND DataSize = @datasize";

            if(!(systemIDAlias is null))
            {
                whereClause += $" AND SystemIDAlias = @systemIDAlias";
                parameters.Add(("@systemIDAlias", supportedTypes._string, systemIDAlias));
            }

            if(!(alias is null))
            {
                whereClause += $" AND Alias = @alias";
                parameters.Add(("@alias", supportedTypes._string, alias));
            }

            // The base clause is copied so the fallback query below can run without the source
            // filter, using the same parameters.
            var sourceWhereClause = whereClause;
            var sourceParameters = new List<(string name, supportedTypes type, object value)>(parameters);
            if (!string.IsNullOrEmpty(source))
            {
                sourceWhereClause += " AND SystemSource = @source";
                sourceParameters.Add(("@source", supportedTypes._string, source));
            }

            storeID = this.Select_Int64($"SELECT ID FROM tbl_Storage WHERE {sourceWhereClause}", 0, sourceParameters.ToArray());
            // Only a source-specific search that finds nothing falls back to stores with no
            // source. A store already holding a different source is never matched here, so a new
            // store is added below.
            if (storeID <= 0 && !string.IsNullOrEmpty(source))
            {
                // Stores recorded without a source are reused and get the source assigned.
                storeID = this.Select_Int64($"SELECT ID FROM {TableStorage} WHERE {whereClause} AND (SystemSource IS NULL OR SystemSource = '')", 0, parameters.ToArray());
                if (storeID > 0)
                {
                    this.UpdateSystemSourceIfEmpty(storeID, source);
                }
            }
        }
        catch
        {
        }

        // Any exception from the lookups above is swallowed, and the method then goes on to add a
        // new storage. So a failed query adds a duplicate row rather than raising an error.
        if (storeID <= 0)
        {
            storeID = this.AddStorage(topic, systemID, layout, datasize, alias, systemIDAlias, streamType, loggerStreamType, source);
            // wasCreated is true only when this call added the row. Reused or repaired stores
            // report false.
            wasCreated = storeID > 0;
        }

        return storeID;
    }

    /// <summary>
    /// Stores the source used to disambiguate streams with the same SystemID, Layout and Topic.
    /// </summary>
    /// <param name="storeID">Existing storage identifier.</param>
    /// <param name="source">Persisted source value.</param>
    private void UpdateSystemSourceIfEmpty(long storeID, string source)
    {
        try
        {
            this.Execute(
                "UPDATE tbl_Storage SET SystemSource = @source WHERE ID = @id AND (SystemSource IS NULL OR SystemSource = '')",
                ("@source", supportedTypes._string, source),
                ("@id", supportedTypes._long, storeID));
        }
        catch
        {
            // Metadata repair must not break session start.
        }
    }

    /// <summary>
    /// Updates the system identity alias of a storage if it differs from the stored one.
    /// </summary>
    /// <param name="storeID">Existing storage identifier.</param>
    /// <param name="systemIDAlias">System identity alias to store.</param>
    private void UpdateSystemIDAliasIfDifferent(long storeID, string systemIDAlias)
    {
        try
        {
            this.Execute(
                "UPDATE tbl_Storage SET SystemIDAlias = @systemIDAlias WHERE ID = @id AND (SystemIDAlias IS NULL OR SystemIDAlias <> @systemIDAlias)",
                ("@systemIDAlias", supportedTypes._string, systemIDAlias),
                ("@id", supportedTypes._long, storeID));
        }
        catch
        {
            // Metadata repair must not prevent recording startup.
        }
    }

    /// <summary>
    /// recordingID is used as the tbl_Storage ID. A non-positive ID in either argument skips every
    /// update.
    /// </summary>
    public override void UpdateRuntimeMetadata(long recordingID, long recordID, string? systemIDAlias, LocationInfo? locationInfo)
    {
        if (recordingID <= 0 || recordID <= 0)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(systemIDAlias))
        {
            // The update does nothing when the stored alias already matches, so calling it again
            // on each start writes nothing.
            this.UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);
        }

        if (locationInfo is null)
        {
            return;
        }

        // FindLocation adds the location when none matches, so this call can insert a tbl_Location
        // row even if the record update below then fails.
        var locationID = this.FindLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude);
        if (locationID <= 0)
        {
            return;
        }

        try
        {
            // The guard on LocationID keeps the write out when the record already points to this
            // location.
            this.Execute(
                "UPDATE tbl_StorageRecord SET LocationID = @locationID WHERE ID = @recordID AND (LocationID IS NULL OR LocationID <> @locationID)",
                ("@locationID", supportedTypes._long, locationID),
                ("@recordID", supportedTypes._long, recordID));
        }
        catch
        {
            // Metadata repair must not prevent start logging.
        }
    }

    /// <summary>
    /// Returns the ID of a matching location, or adds one. The result is 0 only if the add also
    /// gives 0.
    /// </summary>
    public long FindLocation(string? address, double latitude = 0, double longitude = 0)
    {
        long locationID = 0;

        try
        {
            // A null address is searched as an empty string, while AddLocation below stores the
            // null itself. So a null-address location is not found again, and each call adds a new
            // row. Coordinates are compared exactly as REAL values.
            locationID = this.Select_Int64("SELECT ID FROM tbl_Location WHERE Address = @address AND Latitude = @latitude AND Longitude = @longitude",
                                           0,
                                           ("@address", supportedTypes._string, address ?? string.Empty),
                                           ("@latitude", supportedTypes._double, latitude),
                                           ("@longitude", supportedTypes._double, longitude)
                                          );
        }
        catch
        {
        }

        // When no match is found or the query throws, a new location is added and its ID returned.
        if (locationID <= 0)
        {
            locationID = this.AddLocation(address, latitude, longitude);
        }

        return locationID;
    }

    /// <summary>Get a specific storage from the database.</summary>
    /// <param name="storageID">The unique ID corresponding to a storage in the database.</param>
    /// <returns>AlyDBStorageInfo that holds storage metadata</returns>
    public AlyDBStorageInfo GetStorage(long storageID)
    {
        return this.SelectFirst_Condition<AlyDBStorageInfo>(TableStorage,
                    [
                    "ID",
                    "DataSize",
                    "SystemID",
                    "Layout",
                    "Alias",
                    "Topic",
                    "SystemIDAlias",
                    "SystemSource",
                    "RecordAutoID",
                    "StreamType",
                    "LoggerStreamType"
                    ],
                    this.ParseStoreInfo,
                    orderByColumn: null,
                    orderAsc: false,
                    ("ID", supportedTypes._long, storageID));
    }


    /// <summary>Returns a LocationInfo object containing header information about the location.</summary>
    /// <param name="locationID">The ID that refers to unique location metadata.</param>
    /// <returns>The location object containing simple metadata about the location.</returns>
    public LocationInfo GetLocation(long locationID)
    {
        return this.SelectFirst_Condition<LocationInfo>(TableLocation,
                    ["ID", "Latitude", "Longitude", "Address"],
                    this.ParseLocationInfo,
                    orderByColumn: null,
                    orderAsc: false,
                    ("ID", supportedTypes._long, locationID));
    }


    /// <summary>Get a record info based on the record ID.</summary>
    /// <param name="recordID">The unique ID corresponding to a record in the database.</param>
    /// <param name="includeStorageInfo">
    /// Flag to include <see cref="AlyDBStorageInfo" /> in the result.
    /// By default, the function only returns the StorageID field value.
    ///  </param>
    /// <param name="includeLocationInfo">
    /// Flag to include <see cref="LocationInfo" /> in the result.
    /// By default, the function only returns the LocationID field value.
    /// </param>
    /// <returns>AlyDBRecordInfo that holds record metadata</returns>
    public AlyDBRecordInfo GetRecord(long recordID, bool includeStorageInfo = false, bool includeLocationInfo = false)
    {
        var record = this.SelectFirst_Condition<AlyDBRecordInfo>(
                        TableStorageRec,
                        ["ID", "Path", "Alias", "CycleTime", "UTC_Offset", "StorageID", "LocationID"],
                        this.ParseRecordInfo,
                        orderByColumn: null,
                        orderAsc: false,
                        ("ID", supportedTypes._long, recordID));


        if (includeStorageInfo)
        {
            // Only the ID is filled by ParseRecordInfo, and the full row is loaded here on
            // request. An ID that matches no storage goes to SelectFirst_Condition as usual.
            record.Storage = this.GetStorage(record.Storage.ID);
        }

        if (includeLocationInfo)
        {
            record.Location = this.GetLocation(record.Location.ID);
        }

        return record;
    }

    /// <summary>Get a record info based on the record path.</summary>
    /// <param name="storePath">A direct path of the data record</param>
    /// <returns>AlyDBRecordInfo that holds record metadata</returns>
    public AlyDBRecordInfo GetRecord(string storePath)
    {
        // The path is compared exactly as stored. With RelativePath set, callers must pass the
        // relative form, not the absolute path that ParseRecordInfo hands back.
        var record = this.SelectFirst_Condition<AlyDBRecordInfo>(
                        TableStorageRec,
                        ["ID", "Path", "Alias", "CycleTime", "UTC_Offset", "StorageID", "LocationID"],
                        this.ParseRecordInfo,
                        orderByColumn: null,
                        orderAsc: false,
                        ("Path", supportedTypes._string, storePath));


        // Lookup by path always loads both storage and location. Records with LocationID 0 still
        // query tbl_Location for ID 0.
        record.Storage = this.GetStorage(record.Storage.ID);
        record.Location = this.GetLocation(record.Location.ID);

        return record;
    }


    /// <summary>Returns the number of records in the tbl_StorageRecord table in the database, for a given StorageID.</summary>
    /// <param name="storageID">The storage ID to look for.</param>
    /// <returns>An integer holding the total number of records matching the storage ID.</returns>
    public long GetRecordCount(long storageID)
    {
        // storageID is placed into the SQL as a number. A storage with no records gives 0.
        return this.Select_Int64($"SELECT COUNT(ID) FROM {TableStorageRec} WHERE StorageID = {storageID}");
    }


    /// <summary>Returns the RecordAutoID field for the specified storage ID.</summary>
    /// <param name="storageID">The storage ID whose RecordAutoID needs to be checked.</param>
    /// <returns>A 64-bit integer containing the RecordAutoID field's value.</returns>
    public long GetRecordAutoID(long storageID)
    {
        // This reads the counter, then writes it back incremented in a separate statement. Two
        // callers running at once can read the same value. A new storage starts at 1, so the first
        // call returns 1 and leaves 2.
        var queryResult = this.Select_Int64($"SELECT RecordAutoID FROM {TableStorage} WHERE ID = {storageID}");
        this.Update(TableStorage,
                    [("RecordAutoID", supportedTypes._long, queryResult + 1)],
                    ("ID", supportedTypes._long, storageID));
        // The value returned is the one from before the increment.
        return queryResult;
    }


    /// <summary>Retrieves all storages from the database</summary>
    /// <returns>Enumerable collection of storages</returns>
    public IEnumerable<AlyDBStorageInfo> GetStorages()
    {
        return this.SelectAllRows_Condition<AlyDBStorageInfo>(
                    TableStorage,
                    ["ID",
                    "DataSize",
                    "SystemID",
                    "Layout",
                    "Alias",
                    "Topic",
                    "SystemIDAlias",
                    "SystemSource",
                    "RecordAutoID",
                    "StreamType",
                    "LoggerStreamType"],
                    this.ParseStoreInfo,
                    "ID",
                    true);
    }


    /// <summary>Retrieves all records from the database</summary>
    /// <param name="storageID">The record matching storage ID that needs to be retrieved</param>
    /// <param name="includeStorageInfo">
    /// Flag to include <see cref="AlyDBStorageInfo" /> in the result.
    /// By default, the function only returns the StorageID field value.
    ///  </param>
    /// <param name="includeLocationInfo">
    /// Flag to include <see cref="LocationInfo" /> in the result.
    /// By default, the function only returns the LocationID field value.
    /// </param>
    public IEnumerable<AlyDBRecordInfo> GetRecords(long storageID, bool includeStorageInfo, bool includeLocationInfo)
    {
        // The query runs lazily. Storage and location lookups happen once per record during
        // enumeration.
        foreach (var record in this.SelectAllRows_Condition<AlyDBRecordInfo>(TableStorageRec,
                ["ID", "Path", "Alias", "CycleTime", "UTC_Offset", "StorageID", "LocationID"],
                this.ParseRecordInfo,
                null,
                false,
                ("StorageID", supportedTypes._long, storageID)))
        {
            var currentRecord = record;

            if (includeStorageInfo)
            {
                currentRecord.Storage = this.GetStorage(record.Storage.ID);
            }

            if (includeLocationInfo)
            {
                currentRecord.Location = this.GetLocation(record.Location.ID);
            }

            yield return currentRecord;
        }
    }

    /// <summary>Retrieves all records from the database</summary>
    /// <param name="storageID">The record matching storage ID that needs to be retrieved</param>
    public IEnumerable<long> GetRecordIDs(long storageID)
    {
        // IDs come out newest first. The query runs lazily, as the sequence is enumerated.
        foreach (var record in this.SelectAllRows_Condition<long>(TableStorageRec,
                ["ID"],
                this.ParseLong,
                orderByColumn: "ID", orderAsc: false,
                ("StorageID", supportedTypes._long, storageID)))
        {
            yield return record;
        }
    }

    /// <summary>Gets the first record details from the DB based on the storage id</summary>
    /// <param name="storageID">The storage id based wich needs to filter</param>
    /// <param name="includeStorageInfo">
    /// Flag to include <see cref="AlyDBStorageInfo" /> in the result.
    /// By default, the function only returns the StorageID field value.
    ///  </param>
    /// <param name="includeLocationInfo">
    /// Flag to include <see cref="LocationInfo" /> in the result.
    /// By default, the function only returns the LocationID field value.
    /// </param>
    /// <returns>AlyDBRecordInfo</returns>
    public AlyDBRecordInfo GetFirstRecordByStorageID(long storageID, bool includeStorageInfo = false, bool includeLocationInfo = false)
    {
        // storageID is a long, so putting it straight into the SQL text only adds digits.
        var record = this.SelectFirst_SQLCmd<AlyDBRecordInfo>($"SELECT * FROM {TableStorageRec} WHERE StorageID = {storageID} ORDER BY ID LIMIT 1",
                                                ["ID", "Path", "Alias", "CycleTime", "UTC_Offset", "StorageID", "LocationID"],
                                                this.ParseRecordInfo);

        if (includeStorageInfo)
        {
            record.Storage = this.GetStorage(record.Storage.ID);
        }

        if (includeLocationInfo)
        {
            record.Location = this.GetLocation(record.Location.ID);
        }

        return record;
    }

    /// <summary>Gets the first record details from the DB based on the store path.</summary>
    /// <param name="storePath">The storage path based wich needs to filter</param>
    /// <param name="includeStorageInfo">
    /// Flag to include <see cref="AlyDBStorageInfo" /> in the result.
    /// By default, the function only returns the StorageID field value.
    ///  </param>
    /// <param name="includeLocationInfo">
    /// Flag to include <see cref="LocationInfo" /> in the result.
    /// By default, the function only returns the LocationID field value.
    /// </param>
    /// <returns>AlyDBRecordInfo</returns>
    public AlyDBRecordInfo GetFirstRecordByStorePath(string storePath, bool includeStorageInfo, bool includeLocationInfo)
    {
        // Single quotes are doubled because the path is placed straight into the SQL text. LIKE
        // wildcards ('%' and '_') in the path are still live, and the trailing '%' makes this a
        // prefix match.
        var escapedStorePath = storePath?.Replace("'", "''");
        // The lowest ID wins when several paths share the prefix.
        var record = this.SelectFirst_SQLCmd<AlyDBRecordInfo>($"SELECT * FROM {TableStorageRec} WHERE Path like '{escapedStorePath}%' ORDER BY ID LIMIT 1",
                                                ["ID", "Path", "Alias", "CycleTime", "UTC_Offset", "StorageID", "LocationID"],
                                                this.ParseRecordInfo);

        if (includeStorageInfo)
        {
            record.Storage = this.GetStorage(record.Storage.ID);
        }

        if (includeLocationInfo)
        {
            record.Location = this.GetLocation(record.Location.ID);
        }

        return record;
    }

    /// <summary>Deletes a storage from the database tables, based on the StorageID</summary>
    /// <param name="storageID">The ID indicating the table entry to be deleted.</param>
    public void DeleteStorage(long storageID)
    {
        // Properties tied to each record are reset before the rows themselves are deleted, while
        // the record IDs can still be listed. Deleting first would leave nothing for GetRecordIDs
        // to return.
        this.GetRecordIDs(storageID).ToList().ForEach(id =>
        {
            this.ResetHistoricalPropertiesOfRecord(id);
            this.ResetLoggerPropertiesOfRecord(id);
            this.ResetStreamPropertiesOfRecord(id);
        });

        this.ResetHistoricalPropertiesOfRecording(storageID);
        this.ResetDevicePropertiesOfRecording(storageID);

        // Records go before their storage, so no record is left pointing to a missing StorageID.
        this.Delete(TableStorageRec, [("StorageID", supportedTypes._long, storageID)]);
        this.Delete(TableStorage, [("ID", supportedTypes._long, storageID)]);
    }


    /// <summary>Deletes the record with the given ID from the tables.</summary>
    /// <param name="recordID">Deletes the record of given ID from the tbl_StorageRecord table.</param>
    public void DeleteRecord(long recordID)
    {
        // Linked properties are reset before the row is deleted, following the same order as
        // DeleteStorage.
        this.ResetHistoricalPropertiesOfRecord(recordID);
        this.ResetLoggerPropertiesOfRecord(recordID);
        this.ResetStreamPropertiesOfRecord(recordID);
        this.Delete(TableStorageRec, [("ID", supportedTypes._long, recordID)]);
    }


    /// <summary>Updates the Path field of the storage table with the given record ID.</summary>
    /// <param name="recordID">The unique record ID of the record entry to change the Path to.</param>
    /// <param name="newPath">The path to set the Path field value to. Cannot be null or whitespace.</param>
    /// <param name="includeStorageInfo">
    /// Flag to include <see cref="AlyDBStorageInfo" /> in the result.
    /// By default, the function only returns the StorageID field value.
    ///  </param>
    /// <param name="includeLocationInfo">
    /// Flag to include <see cref="LocationInfo" /> in the result.
    /// By default, the function only returns the LocationID field value.
    /// </param>
    public AlyDBRecordInfo UpdateRecordPath(long recordID, string newPath, bool includeStorageInfo, bool includeLocationInfo)
    {
        string finalPath = newPath;
        // The same relative conversion as in AddRecord, so GetRecord(string) can find the path
        // after an update.
        if (this.RelativePath)
        {
            finalPath = this.CreateRelativePath(this.StorePath, newPath);
        }

        this.Update(TableStorageRec,
                    [("Path", supportedTypes._string, finalPath)],
                    ("ID", supportedTypes._long, recordID));

        return this.GetRecord(recordID, includeStorageInfo, includeLocationInfo);
    }
    #endregion


    #region base overrides

    /// <summary>CreateInitialTables</summary>
    protected override void CreateInitialTables()
    {
        // Create tables
        this.CreateTable(
                        TableLocation,
                        [
                            "ID INTEGER PRIMARY KEY NOT NULL",
                            "Latitude REAL",
                            "Longitude REAL",
                            "Address TEXT"
                        ]
                    );

        this.CreateTable(
                        TableStorage,
                        [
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
                        ]
                    );

        this.CreateTable(
                        TableStorageRec,
                        [
                            "ID INTEGER PRIMARY KEY NOT NULL",
                            "Path TEXT",
                            "Alias TEXT",
                            "CycleTime INTEGER",
                            "UTC_Offset REAL",
                            "StorageID INTEGER",
                            "LocationID INTEGER"
                        ]
                    );

        // The base tables are created after this class's own tables, in the same order on every
        // new store.
        base.CreateInitialTables();
    }


    /// <summary>Checks if the tables are already present in the database</summary>
    protected override void CheckTables()
    {
        // see if the database already has table Storage created
        var queryResult = this.SelectAllRows_SQLCmd<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TableStorage + "'", ["name"], this.ParseString);

        // if not, create the table
        if(queryResult.Any() == false)
        {
            this.CreateTable(
                        TableStorage,
                        [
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
                        ]
                    );
        }
        else
        {
            // Upgrade path for older layouts. Missing columns are added in place, so existing rows
            // get NULL for them.
            var storageColumns = this.SelectAllRows_SQLCmd<string>("SELECT name FROM PRAGMA_TABLE_INFO('tbl_Storage')", [], this.ParseString);
            if (!storageColumns.Contains("StreamType"))
            {
                this.Execute("ALTER TABLE tbl_Storage ADD StreamType INTEGER");
            }
            if (!storageColumns.Contains("SystemSource"))
            {
                // Existing stores get an empty source.
                this.Execute("ALTER TABLE tbl_Storage ADD SystemSource TEXT");
            }
            if (!storageColumns.Contains("LoggerStreamType"))
            {
                this.Execute("ALTER TABLE tbl_Storage ADD LoggerStreamType TEXT");
                // Rows from before LoggerStreamType existed get 'plc'. This runs only in the same
                // pass that adds the column, so later NULLs are left as they are.
                this.Execute("UPDATE tbl_Storage SET LoggerStreamType = 'plc' WHERE LoggerStreamType IS NULL");
            }
        }

        // see if the database already has table Location created
        queryResult = this.SelectAllRows_SQLCmd<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TableLocation + "'", ["name"], this.ParseString);

        // if not, create the table
        if (queryResult.Any() == false)
        {
            this.CreateTable(
                        TableLocation,
                        [
                            "ID INTEGER PRIMARY KEY NOT NULL",
                            "Latitude REAL",
                            "Longitude REAL",
                            "Address TEXT"
                        ]
                    );
        }

        // see if the database already has table StorageRecord created
        queryResult = this.SelectAllRows_SQLCmd<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TableStorageRec + "'", ["name"], this.ParseString);

        // if not, create the table
        if (queryResult.Any() == false)
        {
            this.CreateTable(
                        TableStorageRec,
                        [
                            "ID INTEGER PRIMARY KEY NOT NULL",
                            "Path TEXT",
                            "Alias TEXT",
                            "CycleTime INTEGER",
                            "UTC_Offset REAL",
                            "StorageID INTEGER",
                            "LocationID INTEGER"
                        ]
                    );
        }
        // Base checks run last, after this class's tables are known to exist.
        base.CheckTables();
    }


    /// <summary>For backward compatibility. <para/> Changes to relative path from absolute one. <para/><para/>
    /// C:\TwinCAT\3.1\Boot\Analytics\31050101-0000-0000-FD45-8D0B1D94F8F3\Store\2022_10_11---17_06_13\SmartDeviceData.asdbd <para/>
    /// =><para/>
    /// 2022_10_11---17_06_13\SmartDeviceData.asdbd</summary>
    /// <param name="masterPath">master path</param>
    /// <param name="absolutePath">absolute represenation of a file path</param>
    private string CreateRelativePath(string masterPath, string absolutePath)
    {
        var newMasterPath = masterPath;
        // Without the trailing separator the last folder of the master path would count as a file,
        // and the relative result would begin with that folder's name.
        if (!newMasterPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            newMasterPath = $"{newMasterPath}{Path.DirectorySeparatorChar}";
        }

        Uri masterUri               = new(newMasterPath);
        // Both paths become URIs and MakeRelativeUri gives the path of the second relative to the
        // first, with '/' separators and percent-escaping. A path outside the store folder comes
        // back with "..\" segments rather than failing.
        var resultant               = masterUri.MakeRelativeUri(new(absolutePath));
        var resultAfterReplace      = resultant.ToString().Replace('/', Path.DirectorySeparatorChar);
        // Unescaping runs after the separator swap, so "%20" in the URI form turns back into a
        // space in the stored path.
        return Uri.UnescapeDataString(resultAfterReplace);
    }

    /// <summary>Returns an AlyDBRecordInfo object by parsing values from a dictionary object.</summary>
    /// <param name="valuedic"> the dictinoary containing key = column name from the database column, value= dictValue that holds the corresponding data.</param>
    /// <returns>AlyDBRecordInfo</returns>
    /// <exception cref="Exception"></exception>
    private AlyDBRecordInfo ParseRecordInfo(Dictionary<string, object> valuedic)
    {
        AlyDBRecordInfo resultObject;
        resultObject = new AlyDBRecordInfo();

        try
        {
            resultObject.ID = (Int64)valuedic["ID"];
            resultObject.DataPath = valuedic["Path"].ToString();
            // Relative stored paths are joined with StorePath on read, so callers always receive a
            // usable path. For example, "2022_10_11---17_06_13\a.asdbd" under store "C:\S" becomes
            // "C:\S\2022_10_11---17_06_13\a.asdbd".
            if (!Path.IsPathRooted(resultObject.DataPath))
            {
                resultObject.DataPath = Path.Combine(this.StorePath, resultObject.DataPath);
            }
            resultObject.Alias = valuedic["Alias"].ToString();
            resultObject.CycleTime = (Int64)valuedic["CycleTime"];
            // UTC_Offset can come back as Int64 or Int32 as well as double, since SQLite keeps
            // whole-number reals as integers. Each case is turned into a double before it is
            // assigned.
            if (valuedic["UTC_Offset"] is Int64 longUtcOffset)
            {
                resultObject.UtcOffset = Convert.ToDouble(longUtcOffset);
            }
            else if (valuedic["UTC_Offset"] is Int32 intUtcOffset)
            {
                resultObject.UtcOffset = Convert.ToDouble(intUtcOffset);
            }
            else
            {
                resultObject.UtcOffset = (double)valuedic["UTC_Offset"];
            }

            resultObject.Storage.ID = (Int64)valuedic["StorageID"];
            // Only the location ID is set here. The full location is loaded later if the caller
            // asks for it.
            resultObject.Location = new LocationInfo((Int64)valuedic["LocationID"]);
        }
        catch (Exception ex)
        {
            throw new Exception("Error parsing data from SQLite" + ex.Message);
        }

        return resultObject;
    }

    /// <summary>Returns an AlyDBStorageInfo object by parsing values from a dictionary object.</summary>
    /// <param name="valuedic"> the dictinoary containing key = column name from the database column, value= dictValue that holds the corresponding data.</param>
    /// <returns>AlyDBStorageInfo</returns>
    /// <exception cref="Exception"></exception>
    private AlyDBStorageInfo ParseStoreInfo(Dictionary<string, object> valuedic)
    {
        AlyDBStorageInfo resultObject;
        resultObject = new AlyDBStorageInfo();

        try
        {
            resultObject.ID = (Int64)valuedic["ID"];
            // DataSize falls back to 0 when the column is NULL or not an integer.
            if (valuedic["DataSize"] is Int64 lngsize)
            {
                resultObject.DataSize = lngsize;
            }
            else
            {
                resultObject.DataSize = 0;
            }

            resultObject.SystemID = valuedic["SystemID"].ToString();
            resultObject.Layout = valuedic["Layout"].ToString();
            resultObject.Alias = valuedic["Alias"].ToString();
            resultObject.Topic = valuedic["Topic"].ToString();
            resultObject.SystemIDAlias = valuedic["SystemIDAlias"].ToString();
            // An empty SystemIDAlias falls back to SystemID, so readers always get a display
            // value.
            if(string.IsNullOrEmpty(resultObject.SystemIDAlias))
            {
                resultObject.SystemIDAlias = resultObject.SystemID;
            }
            // SystemSource and LoggerStreamType may be missing or NULL in older databases, and
            // both read as an empty string.
            resultObject.SystemSource = valuedic.ContainsKey("SystemSource") && valuedic["SystemSource"] != null && valuedic["SystemSource"] is not DBNull
                ? valuedic["SystemSource"].ToString() ?? string.Empty
                : string.Empty;
            // A cast that fails on a NULL counter, like any parse fault, is rethrown with the
            // SQLite message attached.
            resultObject.RecordAutoID = (Int64)valuedic["RecordAutoID"];
            if (valuedic.ContainsKey("StreamType"))
            {
                // StreamType is NULL in rows written before the column was added by CheckTables.
                // Such rows get the enum's default value.
                resultObject.StreamType = valuedic["StreamType"] is not null && valuedic["StreamType"] is not DBNull
                    ? (RecordingStreamType)(int)(Int64)valuedic["StreamType"]
                    : default;
            }
            else
            {
                resultObject.StreamType = default;
            }
            resultObject.LoggerStreamType = valuedic.ContainsKey("LoggerStreamType") && valuedic["LoggerStreamType"] != null && valuedic["LoggerStreamType"] is not DBNull
                ? valuedic["LoggerStreamType"].ToString() ?? string.Empty
                : string.Empty;
        }
        catch (Exception ex)
        {
            throw new Exception("Error parsing data from SQLite" + ex.Message);
        }

        return resultObject;
    }

    /// <summary>Returns an LocationInfo object by parsing values from a dictionary object.</summary>
    /// <param name="valuedic"> the dictinoary containing key = column name from the database column, value= dictValue that holds the corresponding data.</param>
    /// <exception cref="Exception"></exception>
    private LocationInfo ParseLocationInfo(Dictionary<string, object> valuedic)
    {
        try
        {
            // A NULL Latitude or Longitude makes this cast fail, and the failure is wrapped in the
            // rethrown exception.
            return new LocationInfo((Int64)valuedic["ID"], valuedic["Address"].ToString(), (double)valuedic["Latitude"], (double)valuedic["Longitude"]);
        }
        catch (Exception ex)
        {
            throw new Exception("Error parsing data from SQLite" + ex.Message);
        }
    }
    #endregion

}
