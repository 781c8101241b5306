namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Represents historical recording storage informations
    /// </summary>
    public struct AzureBlobStorageInfo
    {
        /// <summary>
        /// ID of the storage
        /// </summary>
        public long ID;
        /// <summary>
        /// Size of the storage in bytes
        /// </summary>
        public long DataSize;
        /// <summary>
        /// Host address of the storage
        /// </summary>
        public string Topic;
        /// <summary>
        /// Name of the logged system
        /// </summary>
        public string SystemID;
        /// <summary>
        /// Name of the used layout
        /// </summary>
        public string Layout;
        /// <summary>
        /// Alias of the storage
        /// </summary>
        public string Alias;
        /// <summary>
        /// Name of logged system concatenated with the alias of the used storage
        /// </summary>
        public string SystemIDAlias;
        /// <summary>
        /// Source of the logged systems (e.g. IoTCore)
        /// </summary>
        public string SystemSource;
        /// <summary>
        /// Stream type of the storage
        /// </summary>
        public TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo.RecordingStreamType StreamType;
        /// <summary>
        /// Logger stream type of the storage
        /// </summary>
        public string LoggerStreamType;

        /// <summary>
        /// Auto increment ID of the record
        /// </summary>
        public long RecordAutoID;

        /// <summary>
        /// Name of Columns to query from the database
        /// </summary>
        public static string[] Columns = new string[] {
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
        };
    }

    /// <summary>
    /// Single entry within the storage table
    /// </summary>
    public struct AzureBlobRecordInfo
    {
        /// <summary>
        /// Auto incremented target ID
        /// </summary>
        public long ID;
        /// <summary>
        /// Alias of the target storage
        /// </summary>
        public string Alias;
        /// <summary>
        /// Cyle of the job to write the historical data (currently not used)
        /// </summary>
        public long CycleTime;
        /// <summary>
        /// UTC offset of time (currently not used)
        /// </summary>
        public double UtcOffset;
        /// <summary>
        /// Storage infos
        /// </summary>
        public AzureBlobStorageInfo Storage;
        /// <summary>
        /// Location infos of the target data file
        /// </summary>
        public global::TwinCAT.Analytics.StorageProvider.Info.LocationInfo Location;

        /// <summary>
        /// Path to data file
        /// </summary>
        public string DataPath;

        /// <summary>
        /// Flag if path contains the extension to find the data file 
        /// </summary>
        public bool OldDataStructure;

        /// <summary>
        /// Columns to query from the database
        /// </summary>
        public static string[] Columns = new string[] { "ID", "Path", "Alias", "CycleTime", "UTC_Offset", "StorageID", "LocationID", "OldDataStructure" };



    }
}
