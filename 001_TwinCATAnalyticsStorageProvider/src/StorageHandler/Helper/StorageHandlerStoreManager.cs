/*
 * Keeps a SQLite mapping store that turns storage-local IDs (a storage GUID plus that storage's
 * own number) into global IDs for storages, recordings and records, and keeps a dated history of
 * target information with key/value device properties per entry. Connect and Disconnect share one
 * static reference count across all instances, so the base connection opens on the first Connect
 * and closes only when the count returns to zero. CheckTables brings an existing database up to
 * the current schema by adding missing columns and tables, while CreateInitialTables builds the
 * full schema at once. Lookup methods treat a returned ID of 0 as "not found", and the
 * add-or-update methods build on them to get an existing global ID or insert a new row. The
 * private Parse methods turn each row dictionary into a typed object and wrap any cast failure in
 * a new exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Info;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    public class StorageHandlerStoreManager : SQLiteHandler, IStorageHandlerStoreManager
    {
        /// <summary>
        /// Static, so the count is shared by every instance of this class in the process and not
        /// kept per object.
        /// </summary>
        private static int counter = 0;
        /// <summary>
        /// The table names are placed straight into the SQL text built by CheckTables and by the
        /// base helpers.
        /// </summary>
        private const string StoragesMappingTable = "StorageMapping";
        private const string RecordingMappingTable = "RecordingMapping";
        private const string RecordMappingTable = "RecordMapping";
        private const string TargetInfoTable = "TargetInfoMapping";
        private const string TargetInfoDevicePropsTable = "TargetInfoDevicePropsMapping";
        /// <summary>
        /// The directory is created here if needed; the database itself is left to the base class
        /// under the name passed to it.
        /// </summary>
        public StorageHandlerStoreManager(string storePath) : base("StoragesDB", storePath)
        {
            if (!Directory.Exists(storePath))
            {
                Directory.CreateDirectory(storePath);
            }
        }

        /// <summary>
        /// Reference-counted open: with a count of 0 the base connection is opened, and any later
        /// call only raises the count.
        /// </summary>
        public override void Connect()
        {
            if (counter <= 0)
            {
                base.Connect();
            }
            counter++;
        }

        /// <summary>
        /// Example: after two Connect calls the count is 2; the first Disconnect drops it to 1 and
        /// the connection stays open, and the second drops it to 0 and closes it. A further call at
        /// 0 leaves the count at 0 and calls base.Disconnect again.
        /// </summary>
        public override void Disconnect()
        {
            if (counter > 0)
            {
                counter--;
            }

            if (counter == 0)
            {
                base.Disconnect();
            }
            ASP_Logging.LogServerDebug("MappingManager disconnected");
        }


        /// <summary>
        /// Builds the full current schema at once, so it matches what CheckTables reaches by adding
        /// columns to an older RecordingMapping table.
        /// </summary>
        protected override void CreateInitialTables()
        {
            string[] pairsStorages = new string[]
    {
            "ID INTEGER PRIMARY KEY NOT NULL",
            "StorageGuid TEXT"
    };
            CreateTable(StoragesMappingTable, pairsStorages);

            string[] pairsRecordings = new string[]
            {
            "ID INTEGER PRIMARY KEY NOT NULL",
            "StorageGuid TEXT",
            "SpecificID INTEGER",
            "Alias Text",
            "Topic TEXT",
            "SystemID TEXT",
            "Layout TEXT",
            "StreamType INTEGER",
            "TargetInfoHistorized INTEGER NOT NULL DEFAULT 0",
            "LoggerStreamType TEXT"
            };
            CreateTable(RecordingMappingTable, pairsRecordings);

            string[] pairsRecords = new string[]
            {
            "ID INTEGER PRIMARY KEY NOT NULL",
            "StorageGuid TEXT",
            "SpecificID INTEGER"
            };
            CreateTable(RecordMappingTable, pairsRecords);

            // AUTOINCREMENT keeps SQLite from reusing the ID of a deleted row, so an ID removed by
            // DeleteTargetInfoEntries cannot later point at a different entry.
            string[] pairsTargetInfo = new string[]
            {
            "ID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL",
            "SystemGuid TEXT NOT NULL",
            "SystemAlias TEXT NOT NULL",
            "Address TEXT",
            "Latitude REAL",
            "Longitude REAL",
            "Timestamp INTEGER NOT NULL"
            };
            CreateTable(TargetInfoTable, pairsTargetInfo);

            // The composite primary key allows one value per key for each target-info entry.
            string[] pairsTargetInfoDeviceProps = new string[]
            {
            "TargetInfoID INTEGER NOT NULL",
            "Key TEXT NOT NULL",
            "Value TEXT",
            "PRIMARY KEY (TargetInfoID, Key)"
            };
            CreateTable(TargetInfoDevicePropsTable, pairsTargetInfoDeviceProps);


        }
        /// <summary>
        /// Upgrades an existing database: RecordingMapping gets any missing columns, and every
        /// other table is created only if sqlite_master does not list it yet.
        /// </summary>
        protected override void CheckTables()
        {
            var result = SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + RecordingMappingTable + "'", new[] { "name" }, ParseString);
            if (result.Any())
            {
                var columns = SelectAllRows_SQLCmd("SELECT name FROM PRAGMA_TABLE_INFO('" + RecordingMappingTable + "')", [], ParseString);
                if (!columns.Contains("StreamType"))
                {
                    Execute("ALTER TABLE " + RecordingMappingTable + " ADD StreamType INTEGER");
                }
                if (!columns.Contains("TargetInfoHistorized"))
                {
                    // NOT NULL with a DEFAULT is needed here, because SQLite only accepts adding a
                    // NOT NULL column when existing rows can take the default value.
                    Execute("ALTER TABLE " + RecordingMappingTable + " ADD TargetInfoHistorized INTEGER NOT NULL DEFAULT 0");
                }
                if (!columns.Contains("LoggerStreamType"))
                {
                    // The new column starts as NULL in old rows, so the following UPDATE gives
                    // those rows 'plc'; rows added later get whatever the insert supplies.
                    Execute("ALTER TABLE " + RecordingMappingTable + " ADD LoggerStreamType TEXT");
                    // Backfill existing rows with default value
                    Execute("UPDATE " + RecordingMappingTable + " SET LoggerStreamType = 'plc' WHERE LoggerStreamType IS NULL");
                }
            }
            else
            {
                // Same column list as in CreateInitialTables; the two lists must stay in step.
                string[] pairsRecordings = new string[]
                {
            "ID INTEGER PRIMARY KEY NOT NULL",
                "StorageGuid TEXT",
                "SpecificID INTEGER",
                "Alias Text",
                "Topic TEXT",
                "SystemID TEXT",
                "Layout TEXT",
                "StreamType INTEGER",
                "TargetInfoHistorized INTEGER NOT NULL DEFAULT 0",
                "LoggerStreamType TEXT"
                };
                CreateTable(RecordingMappingTable, pairsRecordings);
            }


            var resultStorages = SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + StoragesMappingTable + "'", new[] { "name" }, ParseString);
            if (!resultStorages.Any())
            {
                string[] pairsStorages = new string[]
                {
            "ID INTEGER PRIMARY KEY NOT NULL",
            "StorageGuid TEXT",
                };
                CreateTable(StoragesMappingTable, pairsStorages);
            }

            var resultRecords = SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + RecordMappingTable + "'", new[] { "name" }, ParseString);
            if (!resultRecords.Any())
            {
                string[] pairsRecords = new string[]
                {
            "ID INTEGER PRIMARY KEY NOT NULL",
            "StorageGuid TEXT",
            "SpecificID INTEGER"
                };
                CreateTable(RecordMappingTable, pairsRecords);
            }

            var resultTargetInfo = SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TargetInfoTable + "'", new[] { "name" }, ParseString);
            if (!resultTargetInfo.Any())
            {
                string[] pairsTargetInfo = new string[]
                {
            "ID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL",
                "SystemGuid TEXT NOT NULL",
                "SystemAlias TEXT NOT NULL",
                "Address TEXT",
                "Latitude REAL",
                "Longitude REAL",
                "Timestamp INTEGER NOT NULL"
                };
                CreateTable(TargetInfoTable, pairsTargetInfo);
            }

            var resultTargetInfoProps = SelectAllRows_SQLCmd("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TargetInfoDevicePropsTable + "'", new[] { "name" }, ParseString);
            if (!resultTargetInfoProps.Any())
            {
                string[] pairsTargetInfoDeviceProps = new string[]
                {
            "TargetInfoID INTEGER NOT NULL",
                "Key TEXT NOT NULL",
                "Value TEXT",
                "PRIMARY KEY (TargetInfoID, Key)"
                };
                CreateTable(TargetInfoDevicePropsTable, pairsTargetInfoDeviceProps);
            }

        }

        /// <summary>
        /// The null-forgiving operator hides that the lookup may find no row for the ID.
        /// </summary>
        public string getStorageGuid(long id)
        {
            return SelectFirst_Condition(StoragesMappingTable, new[] { "StorageGuid" }, ParseString, null, false, ("ID", supportedTypes._long, id))!;
        }
        public long getRecordingID_Master(string storageGuid, long storageRecordingID)
        {
            return SelectFirst_Condition(RecordingMappingTable, new[] { "ID" }, ParseLong, null, false, ("StorageGuid", supportedTypes._string, storageGuid), ("SpecificID", supportedTypes._long, storageRecordingID));
        }

        /// <summary>
        /// Reads an ID of 0 as "no mapping", so this relies on no stored row having the ID 0.
        /// </summary>
        public bool tryGetRecordingID_Master(string storageGuid, long storageRecordingID, out long globalID)
        {
            globalID = SelectFirst_Condition(RecordingMappingTable, ["ID"], ParseLong, null, false, ("StorageGuid", supportedTypes._string, storageGuid), ("SpecificID", supportedTypes._long, storageRecordingID));
            return globalID != 0;
        }
        /// <summary>
        /// Reverse of getRecordingID_Master: from a global recording ID back to the storage GUID
        /// and that storage's own number.
        /// </summary>
        public StorageGUID_ID getRecordingID_Storage(long globalRecordingID)
        {
            return SelectFirst_Condition(RecordingMappingTable, new[] { "StorageGuid", "SpecificID" }, ParseStorageGuidID, null, false, ("ID", supportedTypes._long, globalRecordingID));
        }
        public long getRecordID_Master(string storageGuid, long storageRecordID)
        {
            return SelectFirst_Condition(RecordMappingTable, [ "ID" ], ParseLong, null, false, ("StorageGuid", supportedTypes._string, storageGuid), ("SpecificID", supportedTypes._long, storageRecordID));
        }

        public StorageGUID_ID getRecordID_Storage(long globalRecordID)
        {
            return SelectFirst_Condition(RecordMappingTable, [ "StorageGuid", "SpecificID" ], ParseStorageGuidID, null, false, ("ID", supportedTypes._long, globalRecordID));
        }
        /// <summary>
        /// Selects the nine columns that ParseRecordingInfo reads; the list methods below use the
        /// same list and must change with it.
        /// </summary>
        public RecordingInfo_DB? getRecording(long globalId)
        {
            return SelectFirst_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout" , "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("ID", supportedTypes._long, globalId));
        }
        public List<RecordingInfo_DB> getRecordingsbyStorageGuid(string storageGuid)
        {
            var result = SelectAllRows_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("StorageGuid", supportedTypes._string, storageGuid)).ToList();
            if (result == null)
            {
                return new List<RecordingInfo_DB>();
            }
            return result;
        }
        public List<RecordingInfo_DB> getRecordings()
        {
            var result = SelectAllRows_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo).ToList();
            if(result == null)
            {
                return new List<RecordingInfo_DB>();
            }
            return result;
        }
        public List<RecordingInfo_DB> getRecordingsByTopic(string topic)
        {
            var result = SelectAllRows_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("Topic", supportedTypes._string, topic)).ToList();
            if (result == null)
            {
                return new List<RecordingInfo_DB>();
            }
            return result;
        }
        public List<RecordingInfo_DB> getRecordingsBySystemID(string systemID)
        {
            var result = SelectAllRows_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("SystemID", supportedTypes._string, systemID)).ToList();
            if (result == null)
            {
                return new List<RecordingInfo_DB>();
            }
            return result;
        }
        public List<RecordingInfo_DB> getRecordingsByLayout(string layout)
        {
            var result = SelectAllRows_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("Layout", supportedTypes._string, layout)).ToList();
            if (result == null)
            {
                return new List<RecordingInfo_DB>();
            }
            return result;
        }
        public List<RecordingInfo_DB> getRecordingsByAlias(string alias)
        {
            var result = SelectAllRows_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("Alias", supportedTypes._string, alias)).ToList();
            if (result == null)
            {
                return new List<RecordingInfo_DB>();
            }
            return result;
        }

        /// <summary>
        /// With a blank alias the Alias condition is left out, so a row with any alias that matches
        /// the other four values is returned.
        /// </summary>
        public RecordingInfo_DB? getRecordingByParameters(Guid storageGuid, string topic, string systemID, string layout, string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return SelectFirst_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("StorageGuid", supportedTypes._string, storageGuid.ToString()), ("Topic", supportedTypes._string, topic), ("SystemID", supportedTypes._string, systemID), ("Layout", supportedTypes._string, layout));
            }
            return SelectFirst_Condition(RecordingMappingTable, [ "ID", "SpecificID", "StorageGuid", "Topic", "SystemID", "Layout", "Alias", "StreamType", "LoggerStreamType" ], ParseRecordingInfo, null, false, ("StorageGuid", supportedTypes._string, storageGuid.ToString()), ("Topic", supportedTypes._string, topic), ("SystemID", supportedTypes._string, systemID), ("Layout", supportedTypes._string, layout), ("Alias", supportedTypes._string, alias));
        }
        public int getAllRecordingCount()
        {
            return Select_Int32("SELECT COUNT(ID) FROM RecordingMapping");
        }

        /// <summary>
        /// Adds a row every time it is called and does not look for an existing row with the same
        /// GUID.
        /// </summary>
        public long addStorageMapping(string StorageGuid)
        {
            return Insert(StoragesMappingTable, [("StorageGuid", supportedTypes._string, StorageGuid)]);
        }

        /// <summary>
        /// Finds the existing row by storage, topic, system and layout (and alias when given), not
        /// by the storage-side number; so the same recording reported under a new storage-side
        /// number updates the existing row instead of adding one. Example: a stored row has Alias
        /// "A" and SpecificID 5; a call with a blank alias and number 7 keeps "A", rewrites the row
        /// with SpecificID 7 and returns the existing global ID.
        /// </summary>
        public long AddOrUpdateRecordingMapping(Guid storageGUID, long recordingID_Storage, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, string loggerStreamType = "")
        {
            var existingRecording = getRecordingByParameters(storageGUID, topic, systemID, layout, alias);
            if (existingRecording != null)
            {
                // A blank alias matched any alias above and keeps the stored one.
                if (string.IsNullOrWhiteSpace(alias))
                {
                    alias = existingRecording.Alias;
                }
                // Topic, SystemID and Layout already matched, so a changed storage-side number
                // alone triggers the update. UpdateRecording does not write SpecificID, so the
                // changed number is written here.
                if(existingRecording.RecordingID_Storage != recordingID_Storage || existingRecording.Alias != alias)
                {
                    // An empty loggerStreamType leaves the stored LoggerStreamType as it is,
                    // because UpdateRecording only writes that column when it is non-empty.
                    UpdateRecording(existingRecording.RecordingID, alias, topic, systemID, layout, streamType, loggerStreamType);
                    Update(RecordingMappingTable, [("SpecificID", supportedTypes._long, recordingID_Storage)], ("ID", supportedTypes._long, existingRecording.RecordingID));
                }

                return existingRecording.RecordingID;
            }

            // No match, so a new row is added; a null loggerStreamType is stored as an empty
            // string.
            return Insert(RecordingMappingTable, [("StorageGuid", supportedTypes._string, storageGUID.ToString()), ("SpecificID", supportedTypes._long, recordingID_Storage), ("Topic", supportedTypes._string, topic), ("SystemID", supportedTypes._string, systemID), ("Layout", supportedTypes._string, layout), ("Alias", supportedTypes._string, alias), ("StreamType", supportedTypes._long, streamType), ("LoggerStreamType", supportedTypes._string, loggerStreamType ?? "")]);
        }

        /// <summary>
        /// Looks up by storage GUID and storage-side number first. wasCreated is false when an
        /// existing row was updated and true when addRecordingMapping was used. In that second case
        /// the result is true only if the returned ID is non-zero.
        /// </summary>
        public bool tryAddOrUpdateRecordingMapping(Guid storageGuid, long recordinID_Storage, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, out long globalRecordingID, out bool wasCreated, string loggerStreamType = "")
        {
            if (tryUpdateRecordingMapping_byStorageRecordingID(storageGuid, recordinID_Storage, out globalRecordingID, alias, topic, systemID, layout, streamType, loggerStreamType))
            {
                wasCreated = false;
                return true;
            }
            else
            {
                globalRecordingID = addRecordingMapping(storageGuid, recordinID_Storage, alias, topic, systemID, layout, streamType, loggerStreamType);
                wasCreated = true;
                return globalRecordingID != 0;
            }
        }

        /// <summary>
        /// Get-or-insert keyed on storage GUID and storage-side number: an existing mapping's ID is
        /// returned without changing any of its columns.
        /// </summary>
        public long addRecordingMapping(Guid storageGuid, long recordingID_Storage, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, string loggerStreamType = "")
        {

            if (tryGetRecordingID_Master(storageGuid.ToString(), recordingID_Storage, out long globalRecord))
            {
                return globalRecord;
            }
            else
            {
                return Insert(RecordingMappingTable, [("StorageGuid", supportedTypes._string, storageGuid.ToString()), ("SpecificID", supportedTypes._long, recordingID_Storage), ("Topic", supportedTypes._string, topic), ("SystemID", supportedTypes._string, systemID), ("Layout", supportedTypes._string, layout), ("Alias", supportedTypes._string, alias), ("StreamType", supportedTypes._long, streamType), ("LoggerStreamType", supportedTypes._string, loggerStreamType ?? "")]);
            }
        }

        /// <summary>
        /// Returns false without writing when no row has this storage GUID and number. Otherwise it
        /// updates only the text columns passed as non-empty strings, so the defaults mean "leave
        /// unchanged".
        /// </summary>
        public bool tryUpdateRecordingMapping_byStorageRecordingID(Guid storageGuid, long recordingID_Storage, out long globalRecordingID, string alias = "", string topic = "", string systemID = "", string layout = "", RecordingStreamType streamType = RecordingStreamType.Unknown, string loggerStreamType = "")
        {
            if (!tryGetRecordingID_Master(storageGuid.ToString(), recordingID_Storage, out globalRecordingID))
            {
                return false;
            }

            List<(string, supportedTypes, object?)> pairs = new List<(string, supportedTypes, object?)>();

            if (alias != "")
            {
                pairs.Add(("Alias", supportedTypes._string, alias));
            }
            if (topic != "")
            {
                pairs.Add(("Topic", supportedTypes._string, topic));
            }
            if (systemID != "")
            {
                pairs.Add(("SystemID", supportedTypes._string, systemID));
            }
            if (layout != "")
            {
                pairs.Add(("Layout", supportedTypes._string, layout));
            }
            // StreamType is always written, so a call that omits it resets the column to Unknown.
            pairs.Add(("StreamType", supportedTypes._long, streamType));
            if (!string.IsNullOrEmpty(loggerStreamType))
            {
                pairs.Add(("LoggerStreamType", supportedTypes._string, loggerStreamType));
            }

            // Writes only the columns collected in pairs, to the row with the global ID found
            // above.
            Update(RecordingMappingTable, pairs, ("ID", supportedTypes._long, globalRecordingID));

            return true;
        }

        /// <summary>
        /// Writes Alias, Topic, SystemID, Layout and StreamType as given, empty strings included.
        /// SpecificID and TargetInfoHistorized are left untouched.
        /// </summary>
        public void UpdateRecording(long recordingID, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, string loggerStreamType = "")
        {
            var pairsForUpdating = new List<(string, supportedTypes, object?)>()
            {
                ("Alias", supportedTypes._string, alias),
                ("Topic", supportedTypes._string, topic),
                ("SystemID", supportedTypes._string, systemID),
                ("Layout", supportedTypes._string, layout),
                ("StreamType", supportedTypes._long, streamType)
            };
            if (!string.IsNullOrEmpty(loggerStreamType))
            {
                pairsForUpdating.Add(("LoggerStreamType", supportedTypes._string, loggerStreamType));
            }

            Update(RecordingMappingTable, pairsForUpdating, ("ID", supportedTypes._long, recordingID));
        }

        /// <summary>
        /// Get-or-insert for record mappings: 0 from the lookup means no row yet, so a new one is
        /// inserted and its ID returned.
        /// </summary>
        public long addGetRecordMapping(string storageGUID, long recrodID_Storage)
        {
            long recordMapping = getRecordID_Master(storageGUID, recrodID_Storage);
            if (recordMapping == 0)
            {
                return Insert(RecordMappingTable, [("StorageGuid", supportedTypes._string, storageGUID), ("SpecificID", supportedTypes._long, recrodID_Storage)]);
            }
            else
            {
                return recordMapping;
            }
        }

        // ==================== Target Info ====================

        /// <summary>
        /// Returns the latest TargetInfo entry for the given SystemGuid, or null if none exists.
        /// </summary>
        public TargetInfo_DB? GetCurrentTargetInfo(string systemGuid)
        {
            // An empty or null GUID returns null without querying.
            if (string.IsNullOrEmpty(systemGuid))
            {
                return null;
            }

            // The ordering text sorts by Timestamp descending and then by ID, so the first row is
            // the entry with the newest timestamp.
            var result = SelectFirst_Condition(TargetInfoTable,
                new[] { "ID", "SystemGuid", "SystemAlias", "Address", "Latitude", "Longitude", "Timestamp" },
                ParseTargetInfo, "Timestamp DESC, ID", false,
                ("SystemGuid", supportedTypes._string, systemGuid));

            if (result != null)
            {
                // Device properties live in their own table and are read with a second query.
                result.DeviceProperties = GetTargetInfoDeviceProperties(result.ID);
            }

            return result;
        }

        /// <summary>
        /// Inserts a new TargetInfo entry and returns its ID.
        /// </summary>
        public long AddTargetInfo(string systemGuid, string systemAlias, string? address = null, double latitude = 0, double longitude = 0, long timestamp = 0, Dictionary<string, string>? deviceProperties = null)
        {
            if (string.IsNullOrEmpty(systemGuid))
            {
                // 0 signals that nothing was stored for an empty GUID.
                return 0;
            }

            if (timestamp <= 0)
            {
                // A timestamp of 0 or below is replaced by the current UTC time in Unix seconds.
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            long targetInfoID = Insert(TargetInfoTable, [
                ("SystemGuid", supportedTypes._string, systemGuid),
                ("SystemAlias", supportedTypes._string, systemAlias ?? string.Empty),
                ("Address", supportedTypes._string, address ?? string.Empty),
                ("Latitude", supportedTypes._double, latitude),
                ("Longitude", supportedTypes._double, longitude),
                ("Timestamp", supportedTypes._long, timestamp)
            ]);

            // Relies on Insert returning the new row's ID; SetTargetInfoDeviceProperties does
            // nothing for an ID of 0 or below.
            SetTargetInfoDeviceProperties(targetInfoID, deviceProperties);

            return targetInfoID;
        }

        /// <summary>
        /// Returns all TargetInfo entries for the given SystemGuid, ordered by Timestamp DESC.
        /// </summary>
        public List<TargetInfo_DB> GetTargetInfoHistory(string systemGuid)
        {
            if (string.IsNullOrEmpty(systemGuid))
            {
                return new List<TargetInfo_DB>();
            }

            var result = SelectAllRows_Condition(TargetInfoTable,
                new[] { "ID", "SystemGuid", "SystemAlias", "Address", "Latitude", "Longitude", "Timestamp" },
                ParseTargetInfo, "Timestamp DESC, ID", false,
                ("SystemGuid", supportedTypes._string, systemGuid)).ToList();

            if (result != null)
            {
                foreach (var entry in result)
                {
                    entry.DeviceProperties = GetTargetInfoDeviceProperties(entry.ID);
                }
            }

            return result ?? new List<TargetInfo_DB>();
        }

        /// <summary>
        /// Returns whether TargetInfo history tracking is enabled for a given recording.
        /// </summary>
        public bool GetTargetInfoHistorized(long recordingID)
        {
            var result = SelectFirst_Condition(RecordingMappingTable, new[] { "TargetInfoHistorized" }, ParseNullableLongAsZero, null, false,
                ("ID", supportedTypes._long, recordingID));
            return result != 0;
        }

        /// <summary>
        /// Sets whether TargetInfo history tracking is enabled for a given recording.
        /// </summary>
        public void SetTargetInfoHistorized(long recordingID, bool historized)
        {
            Update(RecordingMappingTable,
                [("TargetInfoHistorized", supportedTypes._long, historized ? 1L : 0L)],
                ("ID", supportedTypes._long, recordingID));
        }

        /// <summary>
        /// Deletes TargetInfo entries by their IDs. Also deletes the associated device properties.
        /// Returns the number of processed entry IDs.
        /// </summary>
        public int DeleteTargetInfoEntries(List<long> entryIDs)
        {
            int deletedCount = 0;
            foreach (var id in entryIDs)
            {
                Delete(TargetInfoDevicePropsTable, [("TargetInfoID", supportedTypes._long, id)]);
                Delete(TargetInfoTable, [("ID", supportedTypes._long, id)]);
                deletedCount++;
            }
            return deletedCount;
        }

        /// <summary>
        /// Replace-all: existing properties of the entry are deleted first, so a null dictionary
        /// removes them all and an empty one leaves none.
        /// </summary>
        public void SetTargetInfoDeviceProperties(long targetInfoID, Dictionary<string, string>? deviceProperties)
        {
            if (targetInfoID <= 0)
            {
                return;
            }

            Delete(TargetInfoDevicePropsTable, [("TargetInfoID", supportedTypes._long, targetInfoID)]);

            if (deviceProperties == null)
            {
                return;
            }

            foreach (var deviceProperty in deviceProperties)
            {
                // Empty keys are skipped because Key is NOT NULL and part of the primary key; null
                // values are stored as empty strings.
                if (string.IsNullOrEmpty(deviceProperty.Key))
                {
                    continue;
                }

                Insert(TargetInfoDevicePropsTable, [
                    ("TargetInfoID", supportedTypes._long, targetInfoID),
                    ("Key", supportedTypes._string, deviceProperty.Key),
                    ("Value", supportedTypes._string, deviceProperty.Value ?? string.Empty)
                ]);
            }
        }

        /// <summary>
        /// An ID of 0 or below returns an empty dictionary without querying.
        /// </summary>
        public Dictionary<string, string> GetTargetInfoDeviceProperties(long targetInfoID)
        {
            Dictionary<string, string> deviceProperties = new();
            if (targetInfoID <= 0)
            {
                return deviceProperties;
            }

            var result = SelectAllRows_Condition(TargetInfoDevicePropsTable,
                new[] { "Key", "Value" },
                ParseDeviceProp,
                null,
                false,
                ("TargetInfoID", supportedTypes._long, targetInfoID));

            foreach (var prop in result)
            {
                // The indexer overwrites instead of throwing, so a repeated key would keep the
                // last value read.
                deviceProperties[prop.Key] = prop.Value;
            }

            return deviceProperties;
        }

        /// <summary>
        /// Removes only the recording mapping row; TargetInfo rows are not linked to it and stay.
        /// </summary>
        public void DeleteRecordingMapping(long recordingID)
        {
            Delete(RecordingMappingTable, [("ID", supportedTypes._long, recordingID)]);
        }

        /// <summary>
        /// A GUID text that does not parse leaves StorageGuid as Guid.Empty without an error. A
        /// SpecificID that is not a boxed long makes the cast throw, and that error is rethrown
        /// with the message appended.
        /// </summary>
        private StorageGUID_ID ParseStorageGuidID(Dictionary<string, object> valuedic)
        {
            StorageGUID_ID result = new StorageGUID_ID();
            try
            {
                Guid.TryParse(valuedic["StorageGuid"].ToString(), out result.StorageGuid);
                result.ID = (long)valuedic["SpecificID"];
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from SQLite" + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Public, unlike the other parsers. It expects the column names selected by the recording
        /// queries above; ID and SpecificID must arrive as boxed long values or the cast fails.
        /// </summary>
        public RecordingInfo_DB ParseRecordingInfo(Dictionary<string, object> valuedic)
        {
            RecordingInfo_DB retRecording = new RecordingInfo_DB();
            try
            {
                retRecording.RecordingID = (long)valuedic["ID"];
                retRecording.RecordingID_Storage = (long)valuedic["SpecificID"];
                retRecording.StorageGuid = valuedic["StorageGuid"].ToString();
                retRecording.Topic = valuedic["Topic"].ToString();
                retRecording.SystemID = valuedic["SystemID"].ToString();
                retRecording.Layout = valuedic["Layout"].ToString();
                retRecording.Alias = valuedic["Alias"].ToString();
                // A missing or NULL StreamType, as in rows from before the column existed, becomes
                // Unknown.
                if (valuedic.ContainsKey("StreamType"))
                {
                    if (valuedic["StreamType"] != null && !(valuedic["StreamType"] is DBNull))
                    {
                        retRecording.RecordingStreamType = (RecordingStreamType)((long)valuedic["StreamType"]);
                    }
                    else
                    {
                        retRecording.RecordingStreamType = RecordingStreamType.Unknown;
                    }
                }
                else
                {
                    retRecording.RecordingStreamType = RecordingStreamType.Unknown;
                }
                // A missing or NULL LoggerStreamType becomes an empty string.
                retRecording.LoggerStreamType = valuedic.ContainsKey("LoggerStreamType") && valuedic["LoggerStreamType"] != null && !(valuedic["LoggerStreamType"] is DBNull)
                    ? valuedic["LoggerStreamType"].ToString()
                    : string.Empty;
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from SQLite" + ex.Message);
            }
            return retRecording;
        }

        private TargetInfo_DB ParseTargetInfo(Dictionary<string, object> valuedic)
        {
            TargetInfo_DB result = new TargetInfo_DB();
            try
            {
                result.ID = (long)valuedic["ID"];
                result.SystemGuid = valuedic["SystemGuid"].ToString();
                result.SystemAlias = valuedic["SystemAlias"]?.ToString() ?? string.Empty;
                result.Address = valuedic.ContainsKey("Address") && valuedic["Address"] != null && !(valuedic["Address"] is DBNull)
                    ? valuedic["Address"].ToString() : string.Empty;
                result.Latitude = valuedic.ContainsKey("Latitude") && valuedic["Latitude"] != null && !(valuedic["Latitude"] is DBNull)
                    ? Convert.ToDouble(valuedic["Latitude"]) : 0.0;
                result.Longitude = valuedic.ContainsKey("Longitude") && valuedic["Longitude"] != null && !(valuedic["Longitude"] is DBNull)
                    ? Convert.ToDouble(valuedic["Longitude"]) : 0.0;
                // Timestamp is NOT NULL in the schema, so a direct cast is used here.
                result.Timestamp = (long)valuedic["Timestamp"];
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing TargetInfo from SQLite: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Missing or NULL key and value both become empty strings.
        /// </summary>
        private KeyValuePair<string, string> ParseDeviceProp(Dictionary<string, object> valuedic)
        {
            try
            {
                string key = valuedic.ContainsKey("Key") && valuedic["Key"] != null && !(valuedic["Key"] is DBNull)
                    ? valuedic["Key"].ToString() ?? string.Empty : string.Empty;
                string value = valuedic.ContainsKey("Value") && valuedic["Value"] != null && !(valuedic["Value"] is DBNull)
                    ? valuedic["Value"].ToString() ?? string.Empty : string.Empty;
                return new KeyValuePair<string, string>(key, value);
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing device property from SQLite: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the first value in the dictionary, not a named column, so it is only correct for
        /// queries that select a single column, as GetTargetInfoHistorized does.
        /// </summary>
        private long ParseNullableLongAsZero(Dictionary<string, object> valuedic)
        {
            // An empty dictionary gives a default pair whose value is null, which returns 0.
            var value = valuedic.FirstOrDefault().Value;
            if (value != null && !(value is DBNull))
            {
                return Convert.ToInt64(value);
            }
            return 0;
        }
    }
}
