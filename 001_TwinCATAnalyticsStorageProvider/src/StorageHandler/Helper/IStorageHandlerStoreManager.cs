/*
 * Declares the contract for a database-backed store that translates between storage-local IDs and
 * global (master) IDs for recordings and records. It also looks up and edits recording metadata
 * and keeps a history of target information per system GUID. Storage GUIDs appear as strings in
 * some members and as Guid in others, so callers convert between the two forms.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
	public interface IStorageHandlerStoreManager
	{
		// Database connection control
		void Connect();
		void Disconnect();

		// Mappings
		long getRecordingID_Master(string storageGuid, long storageRecordingID);
		/// <summary>
		/// Try form of the master lookup: the bool result signals success, and globalID carries the
		/// mapped ID.
		/// </summary>
		bool tryGetRecordingID_Master(string storageGuid, long storageRecordingID, out long globalID);
		/// <summary>
		/// Works in the reverse direction, resolving a global recording ID back to its storage GUID
		/// and storage-local ID pair.
		/// </summary>
		StorageGUID_ID getRecordingID_Storage(long globalRecordingID);
		long getRecordID_Master(string storageGuid, long storageRecordID);
		StorageGUID_ID getRecordID_Storage(long globalRecordID);

		// Recording handling
		RecordingInfo_DB getRecording(long globalId);
		RecordingInfo_DB getRecordingByParameters(Guid storageGuid, string topic, string systemID, string layout, string alias);
		List<RecordingInfo_DB> getRecordingsbyStorageGuid(string storageGuid);
		List<RecordingInfo_DB> getRecordings();
		List<RecordingInfo_DB> getRecordingsByTopic(string topic);
		List<RecordingInfo_DB> getRecordingsBySystemID(string systemID);
		List<RecordingInfo_DB> getRecordingsByLayout(string layout);
		List<RecordingInfo_DB> getRecordingsByAlias(string alias);
		int getAllRecordingCount();
		long addStorageMapping(string storageGuid);
		long AddOrUpdateRecordingMapping(Guid storageGUID, long recordingID_Storage, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, string loggerStreamType = "");
		/// <summary>
		/// Besides the global ID, this reports through wasCreated whether a new mapping was made or
		/// an existing one was updated.
		/// </summary>
		bool tryAddOrUpdateRecordingMapping(Guid storageGuid, long recordinID_Storage, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, out long globalRecordingID, out Boolean wasCreated, string loggerStreamType = "");
		long addRecordingMapping(Guid storageGuid, long recordingID_Storage, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, string loggerStreamType = "");

		/// <summary>
		/// Every metadata argument is optional and defaults to an empty string or the default
		/// stream type.
		/// </summary>
		bool tryUpdateRecordingMapping_byStorageRecordingID(Guid storageGuid, long recordingID_Storage, out long globalRecordingID, string alias = "", string topic = "", string systemID = "", string layout = "", RecordingStreamType streamType = default, string loggerStreamType = "");

		void UpdateRecording(long recordingID, string alias, string topic, string systemID, string layout, RecordingStreamType streamType, string loggerStreamType = "");
		long addGetRecordMapping(string storageGUID, long recrodID_Storage);
		void DeleteRecordingMapping(long recordingID);

		// TargetInfo database operations
		TargetInfo_DB GetCurrentTargetInfo(string systemGuid);
		/// <summary>
		/// Only the system GUID and alias are required; coordinates and timestamp default to zero,
		/// and address and device properties default to null.
		/// </summary>
		long AddTargetInfo(string systemGuid, string systemAlias, string address = null,
			double latitude = 0.0, double longitude = 0.0, long timestamp = 0L,
			Dictionary<string, string> deviceProperties = null);
		List<TargetInfo_DB> GetTargetInfoHistory(string systemGuid);
		int DeleteTargetInfoEntries(List<long> entryIDs);
		bool GetTargetInfoHistorized(long recordingID);
		void SetTargetInfoHistorized(long recordingID, bool historized);
	}
}
