/*
 * Three mutable value types hold metadata for a data table, a storage and a record; they have only
 * public fields and no logic, so a default instance has null strings and zero numbers.
 */
using System;
using Npgsql;

namespace TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL
{
    public struct PostgreSQLDBDataTableInfo
    {
        public long ID;
        public string TableName;
        public Guid Layout;
        public PlainDBColumnMode ColumnMode;
    }


    public struct PostgreSQLDBStorageInfo
    {
        public long ID;

        public string Topic;
        public Guid Layout;
        public Guid SystemID;

        public string Alias;
        public string SystemIDAlias;
        public string SystemSource;

        public int RecordAutoID;

        /// <summary>
        /// Copies of the struct share this array, so changing its bytes through one copy shows up
        /// in every other copy.
        /// </summary>
        public byte[] SymbolInfo;

        public uint DataSize;

        public Info.HistoricalRecordingInfo.RecordingStreamType StreamType;
        public string LoggerStreamType;
    }


    public struct PostgreSQLDBRecordInfo
    {
        public long ID;

        /// <summary>
        /// These are plain long values; nothing here checks that they match an existing ID.
        /// </summary>
        public long StorageID;
        public long TableID;
        public long LocationID;

        public string Alias;
        public long CycleTime;

        public long StartTimestamp;
        public long EndTimestamp;

        public PlainDBColumnMode ColumnMode;

    }
}
