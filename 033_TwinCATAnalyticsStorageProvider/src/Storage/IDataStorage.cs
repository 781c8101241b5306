using System;
using System.Collections.Generic;
using System.Threading.Tasks;


using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// How Browse returns stores: as a flat list or as a structure.
    /// </summary>
    public enum BrowseMode
    {
        Flat,

        Structured
    }

    /// <summary>
    /// The back-end kind a storage implementation reports through StorageType.
    /// </summary>
    public enum DataStorageTypes
    {

        AzureBlob,

        AzureSQL,

        AmazonS3,

        AnalyticsFile,

    }

    /// <summary>
    /// Selects which level a filter applies to: none, system, layout or a single record.
    /// </summary>
    public enum FilterMode
    {

        None,
        System,
        Layout,
        Record,

    }

    /// <summary>
    /// IDataStorage
    /// </summary>
    public interface IDataStorage

    {
        /// <summary>
        /// CreateNewInstance
        /// </summary>
        /// <param name="args"></param>
        IDataStorage CreateNewInstance(params object[] args);

        /// <summary>
        /// StorageType
        /// </summary>
        DataStorageTypes StorageType { get; }

        /// <summary>
        /// StoreChanges
        /// </summary>
        event EventHandler<StoreChangesEventArgs> StoreChanges;

        /// <summary>
        /// Connect
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnect
        /// </summary>
        void Disconnect();

        /// <summary>
        /// ResetAllStoreChanges
        /// </summary>
        void ResetAllStoreChanges();

        /// <summary>
        /// ResetStoreChanges
        /// </summary>
        /// <param name="storePath"></param>
        void ResetStoreChanges(string storePath);

        /// <summary>
        /// Browse
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        IEnumerable<StorageInfo> Browse(BrowseMode mode);

        /// <summary>
        /// BrowseRecords
        /// </summary>
        /// <param name="info"></param>
        List<RecordInfo> BrowseRecords(StorageInfo info);

        /// <summary>
        /// InitializeNewStorage
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="alias"></param>
        /// <param name="recordName"></param>
        /// <param name="deviceDesc"></param>
        /// <param name="desc"></param> 
        /// <param name="symInfo"></param>
        /// <returns></returns>
        IDataStorageItemWriter InitializeNewStorage(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo);

        /// <summary>
        /// InitializeExistingStorage
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        IDataStorageItemReader InitializeExistingStorage(StorageInfo info);

        /// <summary>
        /// DeleteStorage
        /// </summary>
        /// <param name="info"></param>
        /// <param name="deleteSubRecords"></param>
        void DeleteStorage(StorageInfo info, bool deleteSubRecords);

        /// <summary>
        /// DeleteRecord
        /// </summary>
        /// <param name="storage"></param>
        /// <param name="record"></param>
        void DeleteRecord(StorageInfo storage, RecordInfo record);

        /// <summary>
        /// DeleteDataTimeBased
        /// </summary>
        /// <param name="dataStorePath"></param>
        /// <param name="recordID"></param>
        /// <param name="olderThan"></param>
        DateTime DeleteDataTimeBased(string dataStorePath, long recordID, long olderThan);

        /// <summary>
        /// DeleteDataDataBased
        /// </summary>
        /// <param name="dataStorePath"></param>
        /// <param name="recordID"></param>
        /// <param name="size"></param>
        void DeleteDataDataBased(string dataStorePath, long recordID, long size);
    }
    /// <summary>
    /// Members common to readers and writers of one stored recording.
    /// </summary>
    public interface IDataStorageItem
    {
        /// <summary>
        /// TraceMsgSend
        /// </summary>
        event EventHandler<TraceMsgEventArgs> TraceMsgSend;

        /// <summary>
        /// DataSize
        /// </summary>
        uint DataSize { get; }

        /// <summary>
        /// DataStorePath
        /// </summary>
        string DataStorePath { get; }

        /// <summary>
        /// StartTimestamp
        /// </summary>
        long StartTimestamp { get; }

        /// <summary>
        /// RecordID
        /// </summary>
        long RecordID { get; }

        /// <summary>
        /// RecordName
        /// </summary>
        string RecordName { get; }


        /// <summary>
        /// GetStorageInfo
        /// </summary>
        StorageInfo GetStorageInfo();

        /// <summary>
        /// Close
        /// </summary>
        void Close();

    }
    /// <summary>
    /// Reads the header, symbol data, location and stream data back from an existing recording.
    /// </summary>
    public interface IDataStorageItemReader: IDataStorageItem
    {

        /// <summary>
        /// GetSymInfo
        /// </summary>
        /// <param name="buffer"></param>
        void GetSymInfo(out byte[] buffer);

        /// <summary>
        /// GetHeader
        /// </summary>
        /// <param name="layout"></param>
        /// <param name="cycleTime"></param>
        /// <param name="dataSize"></param>
        void GetHeader(out Guid layout, out uint cycleTime, out uint dataSize);

        /// <summary>
        /// GetLocation
        /// </summary>
        /// <param name="address"></param>
        /// <param name="longitude"></param>
        /// <param name="latitude"></param>
        bool GetLocation(out string address, out string longitude, out string latitude);

        /// <summary>
        /// GetStreamData
        /// </summary>
        /// <param name="obj"></param>
        void GetStreamData(object obj);

    }

    /// <summary>
    /// IDataStorageItemWriter
    /// </summary>
    public interface IDataStorageItemWriter : IDataStorageItem
    {

        /// <summary>
        /// MaxWriteLength
        /// </summary>
        long MaxWriteLength { get; }

        /// <summary>
        /// MaxTimeRangePerFileInSek
        /// </summary>
        int MaxTimeRangePerFileInSek { get; }


        /// <summary>
        /// InitializeNewRecord
        /// </summary>
        void InitializeNewRecord();

        /// <summary>
        /// AddData
        /// </summary>
        /// <param name="firstTimestamp"></param>
        /// <param name="lastTimestamp"></param>
        /// <param name="data"></param>
        Task AddData(long firstTimestamp, long lastTimestamp, System.IO.Stream data);

        /// <summary>
        /// UpdateTimeStamps
        /// </summary>
        /// <param name="firstTimestamp"></param>
        /// <param name="lastTimestamp"></param>
        void UpdateTimeStamps(long firstTimestamp, long lastTimestamp);

        /// <summary>
        /// CreateNewBlob
        /// </summary>
        void CreateNewBlob();

        /// <summary>
        /// InsertAlyFileData
        /// </summary>
        /// <param name="iotFilePath"></param>
        /// <param name="indicate"></param>
        /// <param name="copy"></param>
        void InsertAlyFileData(string iotFilePath, bool indicate, bool copy);
    }
}
