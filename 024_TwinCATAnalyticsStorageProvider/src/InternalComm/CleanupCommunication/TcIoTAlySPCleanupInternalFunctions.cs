using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication
{
    /// <summary>
    /// Cleanup control command extension fields that are only relevant for internal communication
    /// </summary>
    public sealed class CleanupInternalCmdInfo
    {
        /// <summary>
        /// Result topic that is used to publish cleanup results
        /// </summary>
        public string ResultTopic { get; set; } = string.Empty;

        /// <summary>
        /// Broker connection settings of the target payload provider storage
        /// </summary>
        public string ConnSettings { get; set; } = string.Empty;

        /// <summary>
        /// Describes how much information should be sent on the dedicated result topic.
        /// </summary>
        public CleanupPublishMode Publish { get; set; }
    }

    /// <summary>
    /// Cleanup description extension fields that are only relevant for internal communication
    /// </summary>
    public sealed class CleanupInternalDescInfo
    {
        /// <summary>
        /// Recording result topic that is used to publish cleanup results
        /// </summary>
        public string ResultTopic { get; set; } = string.Empty;

        /// <summary>
        /// Provider broker alias which provides all cleanup results
        /// </summary>
        public string BrokerAlias { get; set; } = string.Empty;

        /// <summary>
        /// Describes how much information should be sent on the dedicated result topic.
        /// </summary>
        public CleanupPublishMode Publish { get; set; }

        /// <summary>
        /// Indicates a data change compared to the last published recording description
        /// </summary>
        public bool DataChanged { get; set; }

        /// <summary>
        /// Information about deleted record IDs
        /// </summary>
        public List<long> DeletedRecordIDs { get; set; } = new List<long>();

        /// <summary>
        /// Information about changed record IDs
        /// </summary>
        public List<long> ChangedRecordIDs { get; set; } = new List<long>();

    }
}
