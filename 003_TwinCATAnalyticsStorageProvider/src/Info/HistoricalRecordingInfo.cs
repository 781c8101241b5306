/*
 * Describes one historical recording by system ID, layout GUID, topic and numeric ID, and turns
 * these into string keys used for equality and hashing. Every text field is kept non-null, so the
 * key builder can lowercase it safely. Key includes the historical ID. HistStreamKey leaves the ID
 * out, so recordings that differ only in ID share that key. StatusKey also appends the status.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class HistoricalRecordingInfo
    {
        #region Constructor

        /// <summary>
        /// Chains to the ID constructor for HistoricalID and Status, then replaces the defaults,
        /// turning null strings into empty ones. A layout that is null, empty or not a valid GUID
        /// leaves Layout as Guid.Empty, because TryParse sets its output to Guid.Empty on failure.
        /// </summary>
        public HistoricalRecordingInfo(string topic, string layout, string systemID, string alias, RecordingStreamType streamType, long historicalID = 0, HistoricalRecordingStatus status = HistoricalRecordingStatus.Undefined,string systemIDAlias = "",string systemSource= "", string loggerStreamType = "")
                   : this(historicalID, status)
        {
            Topic = topic ?? String.Empty;
            Alias = alias ?? String.Empty;
            SystemID = systemID ?? String.Empty;
            SystemIDAlias = systemIDAlias ?? String.Empty;
            SystemSource = systemSource ?? String.Empty;
            Guid uuidLayout = Guid.Empty;
            if (!string.IsNullOrEmpty(layout))
            {
                Guid.TryParse(layout, out uuidLayout);
            }
            Layout = uuidLayout;
            StreamType = streamType;
            LoggerStreamType = loggerStreamType ?? String.Empty;
        }

        public HistoricalRecordingInfo(long historicalID, HistoricalRecordingStatus status = HistoricalRecordingStatus.Undefined)
        {
            HistoricalID = historicalID;
            SystemID = String.Empty;
            Topic = String.Empty;
            Alias = String.Empty;
            SystemIDAlias = String.Empty;
            SystemSource = String.Empty;
            Layout = Guid.Empty;
            StreamType = RecordingStreamType.Unknown;
            LoggerStreamType = String.Empty;
            Status = status;
        }

        #endregion Constructor

        #region Properties

        public long HistoricalID { get; set; }
        public string SystemID { get; }
        public string SystemIDAlias { get; set; }
        public string SystemSource { get; }
        public string Topic { get; }
        public Guid Layout { get; }
        public string Alias { get; }
        public RecordingStreamType StreamType { get; }

        public string LoggerStreamType { get; set; }
        public HistoricalRecordingStatus Status { get; set; }

        #endregion Properties

        #region Overrides

        public string Key()
        {
            return GenerateKey(SystemID, Layout, Topic, HistoricalID);
        }

        public string HistStreamKey()
        {
            return GenerateKey(SystemID, Layout, Topic, -1);
        }

        public string StatusKey()
        {
            return GenerateKey(SystemID, Layout, Topic, HistoricalID, Status);
        }

        /// <summary>
        /// Lowercases system ID and topic, so keys ignore their case, and joins the parts with '#'.
        /// Example: system "PLC1", topic "Temp", ID 5 and status New give
        /// "plc1#&lt;layout&gt;#temp#5#New". An ID of -1 or below is omitted while 0 is kept, and
        /// an Undefined status is omitted.
        /// </summary>
        private static string GenerateKey(string systemID, Guid layout, string topic, long historicalID, HistoricalRecordingStatus status = HistoricalRecordingStatus.Undefined)
        {
            string key = (systemID ?? String.Empty).ToLower();
            key += "#" + layout.ToString();
            key += "#" + (topic ?? String.Empty).ToLower();
            if (historicalID > -1)
            {
                key += "#" + historicalID.ToString();
            }
            if (status != HistoricalRecordingStatus.Undefined)
            {
                key += "#" + status.ToString();
            }

            return key;
        }

        /// <summary>
        /// Compares whole keys, so status and alias fields do not affect equality but HistoricalID
        /// does. Because HistoricalID is settable, changing it on an instance held in a hashed
        /// collection changes its hash code.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var objInfo = obj as HistoricalRecordingInfo;
            if (objInfo == null) return false;
            return String.Compare(this.Key(), objInfo.Key()) == 0;
        }

        public override int GetHashCode()
        {
            return Key().GetHashCode();
        }
        #endregion Overrides

        public enum HistoricalRecordingStatus
        {
            Undefined = 0,
            Deleted,
            New,
            MetaDataUpdate
        }
        public enum RecordingStreamType
        {
            Unknown = 0,
            CyclicStream,
            EventbasedStream
        }

    }
}
