using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Contract shared by all storage backends.
    /// </summary>
    public interface IDataStore
    {
        /// <summary>
        /// Factory; args are specific to each backend.
        /// </summary>
        IDataStore CreateNewInstance(string logIdentifier = "", params object[] args);

        eStoreType StoreType { get; }

        eStorageStatus StorageStatus { get; }

        string LatestStorageStatusMessage { get; }

        /// <summary> Name of the current Store </summary>
        string Storagename { get; }

        /// <summary> Guid of the current Store </summary>
        Guid StorageGuid { get; }

        event EventHandler<ConnectionClosed_EventArg> ConnectionClosed;

        event EventHandler<EventArgs> ConnectionEstablished;

        /// <summary> Get any information and statistic of the store</summary>
        StorageStatisticInfo GetInfo();

        /// <summary> Connect to the Data Connection</summary>
        /// <param name="bLogErrors">Hand over if errors should be logged</param>
        /// <param name="storeName">Store Tag / File name or any other identifier for the Store</param>
        void Connect(bool bLogErrors = false, string storeName = "");

        /// <summary> Disconnects from the DB. Close Reader/ resource </summary>
        void Disconnect();

        /// <summary> Browse the next hierarchy level. Method is depended on browse mode and filter settings. </summary>
        IEnumerable<HistoricalRecordingInfo> Browse();

        /// <summary>
        /// Browse all Records of the Recording
        /// </summary>
        /// <param name="info">recording info identifies the Store/ Recording</param>
        /// <returns></returns>
        List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info);


        /// <summary>
        /// Browse the next new Sub Record
        /// Throws for Plain Store since Sub Records wont be used for Plain Store
        /// </summary>
        /// <param name="info">info identifies the Store/ Recording / Record</param>
        /// <returns></returns>
        List<SubRecordInfo> BrowseSubRecords(RecordInfo info);

        /// <summary>
        /// Creates the storage item for a new record from the device and stream descriptions.
        /// </summary>
        DataStorageItem InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo, string logIdentifier = null);

        /// <summary>
        /// Reopens the storage item for a record that already exists in the store.
        /// </summary>
        DataStorageItem InitializeExistingStorageItem(RecordInfo info, string logIdentifier = null);


        /// <summary> Gets the RecordInfo from the store </summary>
        RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo storageInfo);

        HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID);

        /// <summary>
        /// Returns the raw symbol information of the recording as bytes.
        /// </summary>
        void GetSymInfo(
            HistoricalRecordingInfo recordingInfo,
            out byte[] buffer);

        void GetHeader(
            HistoricalRecordingInfo recordingInfo,
            out Guid layout,
            out uint cycleTime,
            out uint dataSize);

        /// <summary>
        /// Returns false when no location is stored.
        /// </summary>
        bool GetLocation(
            HistoricalRecordingInfo recordingInfo,
            out string address,
            out double longitude,
            out double latitude,
            out bool varyingRecordLocations);





        void DeleteHistoricalRecording(HistoricalRecordingInfo info);
        /// <summary>
        /// Returns whether the record was deleted.
        /// </summary>
        bool DeleteRecord(long recordID);

        /// <summary>
        /// Deletes a record from the Store and the recordInfo of the deleted record
        /// </summary>
        bool DeleteRecord(long recordID, out RecordInfo recordInfo);






        void SetLoggerPropertiesOfRecord(long recordID, Dictionary<string, string> loggerProperties);

        /// <summary>
        /// reload asks the store to read again instead of using cached values.
        /// </summary>
        Dictionary<string, string> GetLoggerPropertiesOfRecord(long recordID, bool reload = false);



        void SetStreamPropertiesOfRecord(long recordID, Dictionary<string, string> streamProperties);

        Dictionary<string, string> GetStreamPropertiesOfRecord(long recordID, bool reload = false);



        void SetDevicePropertiesOfRecording(long storageID, Dictionary<string, string> deviceProperties);

        Dictionary<string, string> GetDevicePropertiesOfRecording(long storageID, bool reload = false);


        /// <summary>
        /// Discards the pending changes tracked for all recordings.
        /// </summary>
        Task ResetAllStoreChanges();

        void ResetStoreChanges(long historicalID);
    }

    /// <summary>
    /// Store that works on a folder of files; Store_Size is a double.
    /// </summary>
    public interface IDataStore_AlyFile : IDataStore
    {
        string FolderPath { get; }

        long FolderCount { get; }

        long FileCount { get; }

        double Store_Size { get; }

        bool WithStoreWatcher { get; set; }
    }
}
