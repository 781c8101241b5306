/*
 * Plain data holders for storages, recordings, records, locations and targets, with no logic
 * beyond default values and one conversion. Each constructor sets numbers to zero, strings to
 * empty and GUIDs to Guid.Empty, so a new instance carries no identity until its fields are
 * filled. RecordingInfo_DB alone has behaviour: it turns itself into a HistoricalRecordingInfo.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    public class StorageInfo_DB
    {
        public long StorageID;
        public string StorageAlias;
        public string StorageType;
        public Guid StorageGUID;
        public string Status;

        public StorageInfo_DB()
        {
            this.StorageID = 0;
            this.StorageAlias = "";
            this.StorageType = "";
            this.StorageGUID = Guid.Empty;
            this.Status = "";
        }
    }

    public class RecordingInfo_DB
    {
        public long RecordingID;
        public long RecordingID_Storage;
        public string StorageGuid;
        public HistoricalRecordingInfo.RecordingStreamType RecordingStreamType;
        /// <summary>
        /// The null! initializer leaves this null until it is assigned, because the constructor
        /// does not set it; AsRecordingInfo passes it on unchanged.
        /// </summary>
        public string LoggerStreamType = null!;
        public string Topic;
        public string SystemID;
        public string Layout;
        public string Alias;


        public RecordingInfo_DB()
        {
            RecordingID = 0;
            RecordingID_Storage = 0;
            StorageGuid = string.Empty;
            Topic = string.Empty;
            SystemID = string.Empty;
            Layout = string.Empty;
            Alias = string.Empty;
        }
        /// <summary>
        /// Passes Topic, Layout, SystemID, Alias, the stream type, RecordingID and
        /// LoggerStreamType; status is always Undefined, two string arguments are empty, and
        /// RecordingID_Storage and StorageGuid are not carried over.
        /// </summary>
        public HistoricalRecordingInfo AsRecordingInfo()
        {
            return new HistoricalRecordingInfo(Topic, Layout, SystemID, Alias, RecordingStreamType, RecordingID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, "", "", LoggerStreamType);
        }
    }


    public class RecordInfo_DB
    {
        public long RecordID;
        public long RecordingID;
        public long StartTime;
        public long EndTime;
        public string RecordAlias;

        /// <summary>
        /// Starts false, so a new record counts as inactive until it is set.
        /// </summary>
        public bool isActive;

        public RecordInfo_DB()
        {
            RecordID = 0;
            RecordingID = 0;
            StartTime = 0;
            EndTime = 0;
            RecordAlias = "";
            isActive = false;
        }
    }

    public class LocationInfo_DB
    {
        public long LocationID;
        public long Latitude;
        public long Longitude;
        public string Address;

        public LocationInfo_DB()
        {
            LocationID = 0;
            Latitude = 0;
            Longitude = 0;
            Address = "";
        }
    }

    /// <summary>
    /// The constructor starts the ID at 0 and the GUID at Guid.Empty.
    /// </summary>
    public class StorageGUID_ID
    {
        /// <summary>
        /// Gets or sets the ID of the storage instance.
        /// </summary>
        public long ID;

        /// <summary>
        /// Gets or sets the GUID of the storage instance.
        /// </summary>
        public Guid StorageGuid;

        public StorageGUID_ID()
        {
            ID = 0;
            StorageGuid = Guid.Empty;
        }
    }


    /// <summary>
    /// With no constructor, the null!-initialized strings and DeviceProperties stay null until a
    /// caller assigns them.
    /// </summary>
    public class TargetInfo_DB
    {
        public long ID;
        public string SystemGuid = null!;
        public string SystemAlias = null!;
        public string Address = null!;
        public double Latitude;
        public double Longitude;
        public long Timestamp;
        public Dictionary<string, string>? DeviceProperties;
    }
}
