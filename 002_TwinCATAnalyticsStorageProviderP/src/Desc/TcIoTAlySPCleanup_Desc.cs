/*
 * Describes one cleanup job as a JSON payload. The constructor chain fills in defaults: time-based
 * mode, record scope, target IDs of -1, empty retain lists and stopped status. The byte-array
 * overload then hands the data to the base Init. Enum properties travel as their names through
 * StringEnumConverter. HasEqualContent compares every property declared in this class, and uses
 * RetainRecordsEqual so that a null list and an empty list count as the same. OnDispose releases
 * only the two retain lists.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Enum;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPCleanup_Desc : JsonPayload
    {
        /// <summary>
        /// Parameterless entry point that delegates to the bool overload with encryption off, so a
        /// call with no arguments binds here rather than to the optional-parameter overload.
        /// </summary>
        public TcIoTAlySPCleanup_Desc() : this(false) { }
        public TcIoTAlySPCleanup_Desc(bool encrypted = false) : base(encrypted)
        {
            Mode = CleanupMode.TimeBased;
            Scope = CleanupScope.Record;
            TargetID = -1;
            TargetID_Master = -1;
            ReferenceTime = CleanupReferenceTime.DataTime;
            // Both lists start empty rather than null, so callers can add to them right away; only
            // OnDispose sets them to null.
            RetainRecords = new List<long>();
            RetainRecords_Master = new List<long>();
            Alias = string.Empty;
            StatusMessage = string.Empty;
            Status = CleanupInstanceStatus.Stopped;
            HasTarget = true;
        }

        /// <summary>
        /// this(encrypted) applies all the defaults first, and Init(data) then runs on the already
        /// initialized object.
        /// </summary>
        public TcIoTAlySPCleanup_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }
        /// <summary>
        /// No constructor sets this, so a new instance carries Guid.Empty until it is assigned or
        /// read from data.
        /// </summary>
        [JsonProperty(PropertyName = "cleanupKey")]
        public Guid CleanupKey { get; set; }
        [JsonProperty(PropertyName = "mode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupMode Mode { get; set; }

        [JsonProperty(PropertyName = "modeParameter")]
        public long ModeParameter { get; set; }

        [JsonProperty(PropertyName = "checkInterval")]
        public int CheckInterval { get; set; }
        /// <summary>
        /// NullValueHandling.Ignore leaves the key out when the list is null, which is the case
        /// after OnDispose.
        /// </summary>
        [JsonProperty(PropertyName = "retainRecords", NullValueHandling = NullValueHandling.Ignore)]
        public List<long> RetainRecords { get; set; }
        [JsonProperty(PropertyName = "retainRecords_Master", NullValueHandling = NullValueHandling.Ignore)]
        public List<long> RetainRecords_Master { get; set; }
        [JsonProperty(PropertyName = "autoStart")]
        public bool AutoStart { get; set; }

        [JsonProperty(PropertyName = "scope")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupScope Scope { get; set; }

        [JsonProperty(PropertyName = "targetId")]
        public long TargetID { get; set; }
        [JsonProperty(PropertyName = "targetId_Master", NullValueHandling = NullValueHandling.Ignore)]
        public long TargetID_Master { get; set; }
        [JsonProperty(PropertyName = "referenceTime")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupReferenceTime ReferenceTime { get; set; }

        [JsonProperty(PropertyName = "lifetime", NullValueHandling = NullValueHandling.Ignore)]
        public long Lifetime { get; set; }

        [JsonProperty(PropertyName = "status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupInstanceStatus Status { get; set; }

        [JsonProperty(PropertyName = "statusMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string StatusMessage { get; set; }

        [JsonProperty(PropertyName = "hasTarget")]
        public bool HasTarget { get; set; }

        [JsonProperty(PropertyName = "alias", NullValueHandling = NullValueHandling.Ignore)]
        public string Alias { get; set; }

        /// <summary>
        /// Returns false for null. Otherwise it returns true only when every property declared here
        /// matches: both strings are compared ordinally (case-sensitive), and the two retain lists
        /// element by element in order.
        /// </summary>
        public bool HasEqualContent(TcIoTAlySPCleanup_Desc? other)
        {
            if (other == null)
            {
                return false;
            }

            return CleanupKey == other.CleanupKey
                && Mode == other.Mode
                && ModeParameter == other.ModeParameter
                && CheckInterval == other.CheckInterval
                && RetainRecordsEqual(RetainRecords, other.RetainRecords)
                && RetainRecordsEqual(RetainRecords_Master, other.RetainRecords_Master)
                && AutoStart == other.AutoStart
                && Scope == other.Scope
                && TargetID == other.TargetID
                && TargetID_Master == other.TargetID_Master
                && ReferenceTime == other.ReferenceTime
                && Lifetime == other.Lifetime
                && Status == other.Status
                && string.Equals(StatusMessage, other.StatusMessage, StringComparison.Ordinal)
                && HasTarget == other.HasTarget
                && string.Equals(Alias, other.Alias, StringComparison.Ordinal);
        }

        /// <summary>
        /// Null on either side is replaced by an empty list, so null against [] is equal. Order
        /// matters: [1, 2] against [2, 1] passes the count check (2 == 2) but fails at index 0
        /// because 1 != 2.
        /// </summary>
        private bool RetainRecordsEqual(List<long>? mineList, List<long>? other)
        {
            var otherList = other ?? new List<long>();
            var myList = mineList ?? new List<long>();

            if (myList.Count != otherList.Count)
            {
                return false;
            }

            for (int i = 0; i < myList.Count; i++)
            {
                if (myList[i] != otherList[i])
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Sets both retain lists to null and leaves every other property as it was.
        /// HasEqualContent still works afterwards because RetainRecordsEqual treats null as empty.
        /// </summary>
        protected override void OnDispose()
        {
            RetainRecords = null;
            RetainRecords_Master = null;
        }
    }
}
