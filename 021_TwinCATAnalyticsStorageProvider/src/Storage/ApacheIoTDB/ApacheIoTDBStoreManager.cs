/*
 * Keeps the SQLite bookkeeping file that belongs to one IoTDB storage. Connect and Disconnect wrap
 * the base connection in a per-instance reference count, so the base connection opens on each
 * successful Connect and closes only when the count returns to zero. CreateInitialTables builds a
 * new file, and CheckTables brings an existing file up to the current schema. The Add and
 * ReturnOrAdd methods insert or find rows and return row IDs; their out overloads read the row
 * back through the Get methods. The Parse functions turn row dictionaries into info objects, and
 * the Delete methods reset linked properties before removing rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using TwinCAT.Analytics.StorageProvider.StorageManager;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB
{
	/// <summary>
	/// Keeps the SQLite bookkeeping for one IoTDB storage: data sources (tbl_Storages), recording
	/// sessions (tbl_Records), locations and session splits. The connection is counted per
	/// instance, so the users of one instance (one storage and its own SQLite file) share it.
	/// </summary>
	public class ApacheIoTDBStoreManager : SQLiteStoreManager
	{
		/// <summary>
		/// These names are used both through the constants and as literal text inside several SQL
		/// strings, such as the ALTER and UPDATE statements, so renaming a table means changing
		/// both.
		/// </summary>
		private const string RecordsTable = "tbl_Records";
		private const string StoragesTable = "tbl_Storages";
		private const string TableLocation = "tbl_Location";
		private const string RecordSeparationTable = "tbl_RecordSeparations";
		// NOTE: Cross-thread counter of this instance, changed through Interlocked.
		//		 The counter only counts up and down externally and 
		//		 doesn't do any additional management. Since external usage is generally
		//		 combined with "finally" statements, that does the job perfectly.
		//		 It comes in handy when a manager instance is shared with multiple runtimes
		//		 or external usages of the same manager instance are done.
		//		 Example: Share same manager with multiple issuers
		private int counter = 0;

		/// <summary>
		/// The database name is built from the storage name, so storage name "A" gives
		/// "IoTDB_A_DataManagement" in the folder set by the IoTDB settings, and each storage gets
		/// its own file.
		/// </summary>
		public ApacheIoTDBStoreManager(string storagename) :
		base("IoTDB_" + storagename + "_DataManagement", ApacheIoTDBStorageSettings.IotDB_SQLite_FolderPath)
		{			
		}

		/// <summary>
		/// The count is only raised after base.Connect succeeds, so a failed connect does not need
		/// a matching Disconnect. The rethrown exception carries the original message text only.
		/// </summary>
		public override void Connect()
		{
			try
			{
				base.Connect();
				Interlocked.Increment(ref counter);
			}
			catch (Exception ex)
			{
				throw new Exception("Error while Connection to DataManagement_SQLite: " + ex.Message);
			}
		}

		/// <summary>
		/// With two Connect calls the count is 2; the first Disconnect leaves 1 and the connection
		/// open, and the second reaches 0 and closes it. A Disconnect at 0 drops the count to -1,
		/// the increment restores it to 0, and base.Disconnect is then called again.
		/// </summary>
		public override void Disconnect()
		{
			if (Interlocked.Decrement(ref counter) < 0) { Interlocked.Increment(ref counter); }
			if (counter == 0) { base.Disconnect(); }
		}

		/// <summary>
		/// tbl_RecordSeparations rows point to tbl_Records through its RecordID column. The same
		/// column lists are repeated in CheckTables, so a schema change has to be made in both
		/// places and also needs an ALTER step there for existing files.
		/// </summary>
		protected override void CreateInitialTables()
		{
			CreateTable(StoragesTable,
			new[] { "ID INTEGER PRIMARY KEY NOT NULL",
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
						"LoggerStreamType TEXT"});

			CreateTable(RecordsTable,
			new[] { "ID INTEGER PRIMARY KEY NOT NULL",
						"StorageID INTEGER",
						"LocationID INTEGER",
						"StartTime INTEGER",
						"EndTime INTEGER",
						"CycleTime INTEGER",
						"RecordAlias TEXT",
						"HasSubSymbols INTEGER",
						"RecordID INTEGER NOT NULL"});

			CreateTable(TableLocation,
						new[] { "ID INTEGER PRIMARY KEY NOT NULL",
						"Latitude REAL",
						"Longitude REAL",
						"Address TEXT" });

			CreateTable(RecordSeparationTable,
				new[] { "ID INTEGER PRIMARY KEY NOT NULL",
				"RecordID INTEGER NOT NULL",
				"EventText TEXT",
				"StartTime INTEGER",
				"EndTime INTEGER",
				});

			base.CreateInitialTables();
		}


		protected override void CheckTables()
		{
			// A table exists when sqlite_master returns a row with its name.
			bool storagesTableExists = SelectAllRows_SQLCmd<string>(
				"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + StoragesTable + "'",
				new[] { "name" }, ParseString).Any();
			if (storagesTableExists)
			{
				IEnumerable<string> columns = SelectAllRows_SQLCmd<string>(
					"SELECT name FROM PRAGMA_TABLE_INFO('" + StoragesTable + "')",
					Array.Empty<string>(), ParseString);
				// Files created with an older schema lack these columns. ALTER adds them with NULL
				// in existing rows, which ParseStorageInfo turns into Unknown or an empty string.
				// The columns.Any() guard skips all of this when no column names come back.
				if (columns.Any() && !columns.Contains("StreamType"))
				{
					Execute("ALTER TABLE tbl_Storages ADD StreamType INTEGER");
				}
				// IoTDB: SystemSource hinzufuegen
				if (columns.Any() && !columns.Contains("SystemSource"))
				{
					Execute("ALTER TABLE tbl_Storages ADD SystemSource TEXT");
				}
				// IoTDB: LoggerStreamType hinzufuegen (plc|bag|rpc)
				if (columns.Any() && !columns.Contains("LoggerStreamType"))
				{
					Execute("ALTER TABLE tbl_Storages ADD LoggerStreamType TEXT");
					// Rows that existed before the column was added are backfilled with 'plc', so
					// older storages read back as that logger stream type instead of an empty
					// string.
					Execute("UPDATE tbl_Storages SET LoggerStreamType = 'plc' WHERE LoggerStreamType IS NULL");
				}
			}
			else
			{
				// A missing storages table is created with the full current schema, so no
				// migration step is needed for it.
				CreateTable(StoragesTable,
					new[] { "ID INTEGER PRIMARY KEY NOT NULL",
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
						"LoggerStreamType TEXT"});
			}
			// The remaining tables are only created when missing, with no column migration, so new
			// columns for them would need their own ALTER step here.
			if ((from x
					in SelectAllRows_SQLCmd<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + RecordsTable + "'",
					new[] { "name" }, ParseString)
				 select x).Any() == false)
			{
				CreateTable(RecordsTable,
				  new[] { "ID INTEGER PRIMARY KEY NOT NULL",
						"StorageID INTEGER",
						"LocationID INTEGER",
						"StartTime INTEGER",
						"EndTime INTEGER",
						"CycleTime INTEGER",
						"RecordAlias TEXT",
						"HasSubSymbols INTEGER",
						"RecordID INTEGER NOT NULL"});
			}

			if ((from x
					in SelectAllRows_SQLCmd<string>(
						"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + TableLocation + "'",
				new[] { "name" }, ParseString)
				 select x).Any() == false)
			{
				CreateTable(TableLocation,
				  new[] { "ID INTEGER PRIMARY KEY NOT NULL",
						"Latitude REAL",
						"Longitude REAL",
						"Address TEXT" });
			}

			if ((from x
					in SelectAllRows_SQLCmd<string>(
						"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + RecordSeparationTable + "'",
				new[] { "name" }, ParseString)
				 select x).Any() == false)
			{
				CreateTable(RecordSeparationTable,
				new[] { "ID INTEGER PRIMARY KEY NOT NULL",
				"RecordID INTEGER NOT NULL",
				"EventText TEXT",
				"StartTime INTEGER",
				"EndTime INTEGER",
				});

			}
			base.CheckTables();
		}

		/// <summary>
		/// The row is read back by its new ID so the caller gets the stored values, including the
		/// derived per-storage RecordID.
		/// </summary>
		public void AddRecord(long StorageID, long locationID, long cycleTime, string recordAlias, out ApacheIoTDBRecordInfo record)
		{
			long id = AddRecord(StorageID, locationID, cycleTime, recordAlias);
			record = this.GetRecord(id);
		}

		public long AddRecord(long storageID, long locationID, long cycleTime, string recordAlias)
		{
			// This picks the RecordID of the highest-numbered record for this storage, ordered on
			// RecordID with orderAsc false, and the new row gets that value plus one. For example,
			// existing RecordIDs 1, 2 and 3 give a new RecordID of 4. ID stays the table-wide key.
			long RecordID = SelectFirst_Condition<long>(RecordsTable, new[] { "RecordID" }, ParseLong,
					"RecordID", false, ("StorageID", supportedTypes._long, storageID));

			// Both times start at 0 and are set later through UpdateTimeStamp.
			long startTime = 0;


			return Insert(RecordsTable, new List<(string, supportedTypes, object)>
			{
				("StorageID", supportedTypes._long, storageID),
				("LocationID", supportedTypes._long, locationID),
				("StartTime", supportedTypes._long, startTime),
				("EndTime",supportedTypes._long, startTime),
				("CycleTime", supportedTypes._long, cycleTime),
				("RecordAlias", supportedTypes._string, recordAlias),
				("RecordID", supportedTypes._long, RecordID + 1 )
			});
		}

		public void AddStorage(Guid systemId, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, out ApacheIoTDBStorageInfo storage, string source = "")
		{
			long storageID = AddStorage(systemId, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, source);
			storage = this.GetStorage(storageID);
		}

		public long AddStorage(Guid systemId, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, string source = "")
		{
			// Guids are stored as text in their default hyphenated format, the same form
			// ReturnOrAddStorage matches on.
			return AddStorage(systemId.ToString(), symInfo, layout.ToString(), dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, source);
		}

		public long AddStorage(string systemId, byte[] symInfo, string layout, uint dataSize, string topic, string systemIDAlias, string alias, RecordingStreamType streamType, string loggerStreamType, string source = "")
		{
			// A null source or logger stream type is stored as an empty string. RecordAutoID
			// starts at 0, so the first GetNextRecordAutoID for the storage returns 1.
			return Insert(StoragesTable, new List<(string, supportedTypes, object)>
			{
				("SystemID",supportedTypes._string, systemId),
				("SystemIDAlias",supportedTypes._string, systemIDAlias),
				("SystemSource",supportedTypes._string, source ?? ""),
				("SymbolInfo",supportedTypes._byteArr, symInfo),
				("Layout",supportedTypes._string, layout),
				("DataSize",supportedTypes._uint, dataSize),
				("Topic",supportedTypes._string, topic),
				("Alias",supportedTypes._string, alias),
				("RecordAutoID",supportedTypes._long, 0),
				("StreamType",supportedTypes._int, streamType),
				("LoggerStreamType",supportedTypes._string, loggerStreamType ?? "")
			});
		}

		/// <summary>
		/// Coordinates default to 0.0 when only an address is known. The return value is the new
		/// row ID.
		/// </summary>
		public long AddLocation(string address, double latitude = 0.0, double longitude = 0.0)
		{
			return Insert(TableLocation, new List<(string, supportedTypes, object)>
			{
				("Latitude",supportedTypes._double, latitude),
				("Longitude",supportedTypes._double, longitude),
				("Address",supportedTypes._string, address)
			});
		}

		public void AddLocation(string address, double latitude, double longitude, out LocationInfo location)
		{
			long locationID = AddLocation(address, latitude, longitude);
			location = this.GetLocation(locationID);
		}

		// Implement metadata update for runtime-discovered data (GPS, SystemIDAlias)
		public override void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
		{
			// Non-positive IDs cannot name a row, so the call returns without any change.
			// recordingID is used as a tbl_Storages ID and recordID as a tbl_Records ID.
			if (recordingID <= 0 || recordID <= 0)
			{
				return;
			}

			// Update SystemIDAlias in storage (only if different)
			if (!string.IsNullOrWhiteSpace(systemIDAlias))
			{
				this.UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);
			}

			// Update Location in record (only if provided and different)
			if (locationInfo != null)
			{
				// Reusing an existing location row keeps repeated reports of the same address or
				// coordinates from adding new rows.
				long locationID = this.ReturnOrAddLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude);
				if (locationID > 0)
				{
					try
					{
						// The WHERE clause makes the statement write nothing when the record
						// already points to this location.
						this.Execute("UPDATE tbl_Records SET LocationID = @locationID WHERE ID = @recordID AND (LocationID IS NULL OR LocationID <> @locationID)",
							("@locationID", supportedTypes._long, locationID),
							("@recordID", supportedTypes._long, recordID));
					}
					catch
					{
						// Ignore update errors - metadata is best-effort
					}
				}
			}
		}

		/// <summary>
		/// -1 means "leave this column unchanged". UpdateTimeStamp(7, 5000) sets only EndTime,
		/// UpdateTimeStamp(7, -1, 1000) sets only StartTime, and both values set both. With both
		/// left at -1, the first branch writes EndTime as -1.
		/// </summary>
		public void UpdateTimeStamp(long recordID, long endTime = -1, long startTime = -1)
		{
			if (startTime == -1)
			{
				Update(RecordsTable, new List<(string, supportedTypes, object)>
				{
					("EndTime",supportedTypes._long, endTime)
				}, ("ID", supportedTypes._long, recordID));
				return;
			}
			if (endTime == -1)
			{
				Update(RecordsTable, new List<(string, supportedTypes, object)>
				{
					("StartTime",supportedTypes._long, startTime)
				}, ("ID", supportedTypes._long, recordID));
				return;
			}
			Update(RecordsTable, new List<(string, supportedTypes, object)>
			{
				("StartTime",supportedTypes._long, startTime),
				("EndTime",supportedTypes._long, endTime)
			}, ("ID", supportedTypes._long, recordID));
		}

		public void ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, 
			RecordingStreamType streamType, string loggerStreamType, out ApacheIoTDBStorageInfo storage, string source = "")
		{
			long storageID = ReturnOrAddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, 
				loggerStreamType, out bool _, source);
			storage = this.GetStorage(storageID);
		}

		public void ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, 
			RecordingStreamType streamType, string loggerStreamType, out ApacheIoTDBStorageInfo storage, out bool wasCreated, string source = "")
		{
			long storageID = ReturnOrAddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, 
				loggerStreamType, out wasCreated, source);
			storage = this.GetStorage(storageID);
		}

		public long ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, 
			RecordingStreamType streamType, string loggerStreamType, string source = "")
		{
			return ReturnOrAddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, 
				loggerStreamType, out bool _, source);
		}

		public long ReturnOrAddStorage(Guid systemID, byte[] symInfo, Guid layout, uint dataSize, string topic, string systemIDAlias, string alias, 
			RecordingStreamType streamType, string loggerStreamType, out bool wasCreated, string source = "")
		{
			// wasCreated becomes true only when this call inserts the row, not when an existing
			// one is found.
			wasCreated = false;
			long storageID = 0;
			try
			{
				List<(string, supportedTypes, object)> cond = new List<(string, supportedTypes, object)>();
				// A Guid's text is never null, so SystemID, and below Layout, are always part of
				// the match.
				if (systemID.ToString() != null)
				{
					cond.Add(("SystemID", supportedTypes._string, systemID.ToString()));
				}

				// Only use SystemIDAlias for matching when it is explicitly provided.
				// When empty, match on SystemID only - this allows updating the alias later.
				if (!string.IsNullOrEmpty(systemIDAlias))
				{
					cond.Add(("systemIDAlias", supportedTypes._string, systemIDAlias));
				}

				if (symInfo != null)
				{
					cond.Add(("SymbolInfo", supportedTypes._byteArr, symInfo));
				}

				if (layout.ToString() != null)
				{
					cond.Add(("Layout", supportedTypes._string, layout.ToString()));
				}

				// A dataSize of 0 leaves DataSize out of the match, as do a null topic and a null
				// alias below.
				if (dataSize > 0)
				{
					cond.Add(("DataSize", supportedTypes._uint, dataSize));
				}

				if (topic != null)
				{
					cond.Add(("Topic", supportedTypes._string, topic));
				}

				if (alias != null)
				{
					cond.Add(("Alias", supportedTypes._string, alias));
				}

				// Stream-Typ muss in den Lookup aufgenommen werden, da er nach OPC-UA-Verbindungsherstellung wechseln kann
				cond.Add(("StreamType", supportedTypes._uint, streamType));

				// Include the source in the lookup to ensure storages from different
				// devices/connections are not treated as the same storage. This fixes the "already exists"
				// error when combining multiple devices with identical symbols.
				if (!string.IsNullOrEmpty(source))
				{
					// The source condition must stay last in the list, because the fallback lookup
					// removes it with RemoveAt(cond.Count - 1).
					cond.Add(("SystemSource", supportedTypes._string, source));
				}


				// Returns the ID of the first row matching the built conditions.
				storageID = SelectFirst_Condition<long>(StoragesTable, new[] { "ID" }, ParseLong, orderByColumn: null, orderAsc: false, cond.ToArray());

				// If not found with source, try without source as fallback for backwards compatibility
				// This handles legacy storages that were created before source-aware storage was implemented
				if (storageID <= 0 && !string.IsNullOrEmpty(source))
				{
					// The retry matches on every other condition, so it can also find a row whose
					// SystemSource already holds a different, non-empty source; that row is
					// returned unchanged.
					cond.RemoveAt(cond.Count - 1); // Remove source condition
					storageID = SelectFirst_Condition<long>(StoragesTable, new[] { "ID" }, ParseLong, orderByColumn: null, orderAsc: false, cond.ToArray());
					
					// Update the storage with the source if found
					if (storageID > 0)
					{
						this.UpdateSystemSourceIfEmpty(storageID, source);
					}
				}

				// Update SystemIDAlias if found but alias has changed
				if (storageID > 0 && !string.IsNullOrEmpty(systemIDAlias))
				{
					this.UpdateSystemIDAliasIfDifferent(storageID, systemIDAlias);
				}

				// Nothing matched, so a new storage is inserted. If any step throws, the error is
				// logged and the current storageID is returned, which is 0 when the lookup itself
				// failed.
				if (storageID <= 0)
				{
					storageID = AddStorage(systemID, symInfo, layout, dataSize, topic, systemIDAlias, alias, streamType, loggerStreamType, source);
					wasCreated = storageID > 0;
				}
			}
			catch (Exception ex)
			{
				ASP_Logging.LogStorageError("Error Returning Storage from Datastore: " + ex.Message);
			}
			return storageID;
		}

		// Update SystemIDAlias in storage if it differs from the provided value
		private void UpdateSystemIDAliasIfDifferent(long storeID, string systemIDAlias)
		{
			try
			{
				// The condition makes this a no-op when the alias already matches, so repeated
				// lookups do not rewrite the row.
				this.Execute(
					"UPDATE tbl_Storages SET SystemIDAlias = @systemIDAlias WHERE ID = @id AND (SystemIDAlias IS NULL OR SystemIDAlias <> @systemIDAlias)",
					("@systemIDAlias", supportedTypes._string, systemIDAlias),
					("@id", supportedTypes._long, storeID));
			}
			catch
			{
				// Ignore update errors - storage was already found/created successfully
			}
		}

		// Update SystemSource if it's empty (for backwards compatibility with existing storages)
		private void UpdateSystemSourceIfEmpty(long storeID, string source)
		{
			try
			{
				// Only rows with a NULL or empty source are filled, so an existing source is never
				// overwritten here.
				this.Execute(
					"UPDATE tbl_Storages SET SystemSource = @source WHERE ID = @id AND (SystemSource IS NULL OR SystemSource = '')",
					("@source", supportedTypes._string, source),
					("@id", supportedTypes._long, storeID));
			}
			catch
			{
				// Ignore update errors - storage was already found/created successfully
			}
		}

		public long ReturnOrAddLocation(string address, double latitude = 0.0, double longitude = 0.0)
		{
			long locationID = 0;
			try
			{
				// An address, when given, is the only key. Without one, the coordinates are
				// compared for exact double equality, so 48.1 and 48.10001 count as different
				// locations.
				if (String.IsNullOrEmpty(address))
					locationID = Select_Int64($"SELECT ID FROM {TableLocation} WHERE Latitude = @latitude AND Longitude = @longitude", 0,
						("@latitude", supportedTypes._double, latitude),
						("@longitude", supportedTypes._double, longitude));
				else
					locationID = Select_Int64($"SELECT ID FROM {TableLocation} WHERE Address = @address", 0,
						("@address", supportedTypes._string, address));
			}
			catch {; }

			// A failed or empty lookup ends here and inserts a new location.
			if (locationID <= 0)
			{
				locationID = AddLocation(address, latitude, longitude);
			}
			return locationID;
		}

		/// <summary>
		/// Rows are ordered by ID ascending. As an iterator, the query runs only when the result is
		/// enumerated.
		/// </summary>
		public IEnumerable<ApacheIoTDBRecordInfo> GetRecordsByStorage(long storageID)
		{
			IEnumerable<ApacheIoTDBRecordInfo> values = SelectAllRows_Condition(RecordsTable,
				new[] { "ID", "StorageID", "LocationID", "StartTime", "EndTime", "CycleTime", "RecordAlias", "RecordID" }, ParseRecordInfo,
				"ID", true, ("StorageID", supportedTypes._long, storageID));
			foreach (var value in values)
			{
				yield return value;
			}
		}

		public ApacheIoTDBRecordInfo GetRecord(long recID)
		{
			return SelectFirst_Condition(RecordsTable,
				new[] { "ID", "StorageID", "LocationID", "StartTime", "EndTime", "CycleTime", "RecordAlias", "RecordID" }, ParseRecordInfo,
				orderByColumn: null, orderAsc: false, ("ID", supportedTypes._long, recID));
		}

		/// <summary>
		/// These are the table-wide ID values, not the per-storage RecordID numbers.
		/// </summary>
		public IEnumerable<long> GetRecordIDs(long storageID)
		{
			foreach (var item in SelectAllRows_Condition<long>(RecordsTable, new[] { "ID" }, ParseLong, orderByColumn: null,
				orderAsc: false, ("StorageID", supportedTypes._long, storageID)))
			{
				yield return item;
			}
		}

		public ApacheIoTDBStorageInfo GetStorage(long storageID)
		{
			return SelectFirst_Condition(StoragesTable,
				new[] { "ID", "SystemID", "SystemIDAlias", "SystemSource", "SymbolInfo", "Layout", "DataSize", "Topic", "Alias", "RecordAutoID", "StreamType", "LoggerStreamType" }, ParseStorageInfo,
				orderByColumn: null, orderAsc: false, ("ID", supportedTypes._long, storageID));
		}

		public IEnumerable<ApacheIoTDBStorageInfo> GetStorages()
		{
			return SelectAllRows_Condition(StoragesTable,
				new[] { "ID", "SystemID", "SystemIDAlias", "SystemSource", "SymbolInfo", "Layout", "DataSize", "Topic", "Alias", "RecordAutoID", "StreamType", "LoggerStreamType" }, ParseStorageInfo,
				"ID", true);
		}

		public LocationInfo GetLocation(long locationID)
		{
			return SelectFirst_Condition(TableLocation,
				new[] { "ID", "Latitude", "Longitude", "Address" }, ParseLocationInfo,
				orderByColumn: null, orderAsc: false, ("ID", supportedTypes._long, locationID));
		}

		public long GetRecordCount(long storageID)
		{
			return Select_Int64($"SELECT COUNT(ID) FROM {RecordsTable} WHERE StorageID = {storageID}", 0);
		}

		/// <summary>
		/// Splits are returned in StartTime order.
		/// </summary>
		public IEnumerable<ApacheIoTDBSubRecInfo> getSubRecords(long recID)
		{
			IEnumerable<ApacheIoTDBSubRecInfo> values = SelectAllRows_Condition(RecordSeparationTable,
				new[] { "ID", "RecordID", "EventText", "StartTime", "EndTime" }, ParseSubRecordInfo,
				"StartTime", true, ("RecordID", supportedTypes._long, recID));
			foreach (var value in values)
			{
				yield return value;
			}
		}
		/// <summary>
		/// Read, increment and write back: a stored 4 becomes 5, which is both saved and returned.
		/// </summary>
		public int GetNextRecordAutoID(long storageID)
		{
			var number = Select_Int32($"SELECT RecordAutoID FROM {StoragesTable} WHERE ID = {storageID}", 0);
			number++;
			Update(StoragesTable, new List<(string, supportedTypes, object)>() { ("RecordAutoID", supportedTypes._int, number) }, ("ID", supportedTypes._long, storageID));
			return number;
		}

		public void DeleteStorage(long storageID)
		{
			// ToList finishes reading the record IDs before any reset or delete runs, because
			// GetRecordIDs is a lazy iterator over the same table.
			GetRecordIDs(storageID).ToList().ForEach(id =>
			{
				ResetHistoricalPropertiesOfRecord(id);
				ResetLoggerPropertiesOfRecord(id);
				ResetStreamPropertiesOfRecord(id);
			});
			ResetHistoricalPropertiesOfRecording(storageID);
			ResetDevicePropertiesOfRecording(storageID);
			// The records are removed before their storage row, so no record is left pointing to a
			// deleted storage.
			Delete(RecordsTable, new() { ("StorageID", supportedTypes._long, storageID) });
			Delete(StoragesTable, new() { ("ID", supportedTypes._long, storageID) });
		}

		public void DeleteRecord(long recordID)
		{
			ResetHistoricalPropertiesOfRecord(recordID);
			ResetLoggerPropertiesOfRecord(recordID);
			ResetStreamPropertiesOfRecord(recordID);
			Delete(RecordsTable, new() { ("ID", supportedTypes._long, recordID) });
		}

		#region Parse Functions

		private ApacheIoTDBRecordInfo ParseRecordInfo(Dictionary<string, object> valuedic)
		{
			ApacheIoTDBRecordInfo record = new ApacheIoTDBRecordInfo();
			try
			{
				// The ID column becomes RecordID and the RecordID column becomes RecordAliasID. A
				// NULL in any cast column makes the cast throw, which surfaces as the wrapped
				// exception.
				record.RecordID = (long)valuedic["ID"];
				record.StorageID = (long)valuedic["StorageID"];
				record.LocationID = (long)valuedic["LocationID"];
				record.StartTime = (long)valuedic["StartTime"];
				record.EndTime = (long)valuedic["EndTime"];
				record.CycleTime = (long)valuedic["CycleTime"];
				// A NULL alias comes back as DBNull, whose ToString gives an empty string.
				record.RecordAlias = valuedic["RecordAlias"].ToString();
				record.RecordAliasID = (long)valuedic["RecordID"];
			}
			catch (Exception ex)
			{
				throw new Exception("Error parsing data from SQLite" + ex.Message);
			}

			return record;
		}

		private ApacheIoTDBSubRecInfo ParseSubRecordInfo(Dictionary<string, object> valuedic)
		{
			ApacheIoTDBSubRecInfo srInfo = new ApacheIoTDBSubRecInfo();
			try
			{
				srInfo.ID = (long)valuedic["ID"];
				srInfo.RecordID = (long)valuedic["RecordID"];
				srInfo.EventText = valuedic["EventText"].ToString();
				srInfo.StartTime = (long)valuedic["StartTime"];
				srInfo.EndTime = (long)valuedic["EndTime"];
			}
			catch (Exception ex)
			{
				throw new Exception("Error parsing data from SQLite" + ex.Message);
			}

			return srInfo;
		}

		private ApacheIoTDBStorageInfo ParseStorageInfo(Dictionary<string, object> valuedic)
		{
			ApacheIoTDBStorageInfo store = new ApacheIoTDBStorageInfo();
			try
			{
				store.StorageID = (long)valuedic["ID"];
				store.SystemID = valuedic["SystemID"].ToString();
				store.SystemIDAlias = valuedic["SystemIDAlias"].ToString();
				// An empty alias falls back to SystemID, so callers always get a display name.
				if (string.IsNullOrEmpty(store.SystemIDAlias))
				{
					store.SystemIDAlias = store.SystemID;
				}
				store.SystemSource = valuedic.ContainsKey("SystemSource") && valuedic["SystemSource"] != null && !(valuedic["SystemSource"] is DBNull) ? valuedic["SystemSource"].ToString() : string.Empty;
				store.SymInfo = (byte[])valuedic["SymbolInfo"];
				store.Layout = valuedic["Layout"].ToString();
				// DataSize is written from a uint but read back as a long.
				store.DataSize = (long)valuedic["DataSize"];
				store.Topic = valuedic["Topic"].ToString();
				store.Alias = valuedic["Alias"].ToString();
				store.RecordAutoID = (long)valuedic["RecordAutoID"];
				// StreamType may be NULL (DBNull.Value) according to ASP. In this case we explicitly set PLC as default value.
				if (valuedic.ContainsKey("StreamType"))
				{
					if (valuedic["StreamType"] != null && !(valuedic["StreamType"] is DBNull))
					{
						// SQLite integers come back boxed as long, so the value is unboxed as long
						// before narrowing to int and the enum; unboxing straight to int would
						// throw.
						store.StreamType = (RecordingStreamType)(int)(long)valuedic["StreamType"];
					}
					else
					{
						store.StreamType = RecordingStreamType.Unknown;
					}
				}
				else
				{
					store.StreamType = RecordingStreamType.Unknown;
				}
				// IoTDB: LoggerStreamType (plc|bag|rpc) aus DB lesen
				store.LoggerStreamType = valuedic.ContainsKey("LoggerStreamType") && valuedic["LoggerStreamType"] != null && !(valuedic["LoggerStreamType"] is DBNull) ? valuedic["LoggerStreamType"].ToString() : string.Empty;
			}
			catch (Exception ex)
			{
				throw new Exception("Error parsing data from SQLite" + ex.Message);
			}

			return store;
		}

		private LocationInfo ParseLocationInfo(Dictionary<string, object> valuedic)
		{
			try
			{
				// REAL columns come back as double, and a NULL address becomes an empty string
				// through DBNull.ToString.
				return new LocationInfo((long)valuedic["ID"], valuedic["Address"].ToString(), (double)valuedic["Latitude"], (double)valuedic["Longitude"]);
			}
			catch (Exception ex)
			{
				throw new Exception("Error parsing data from SQLite" + ex.Message);
			}
		}

		#endregion
	}
}
