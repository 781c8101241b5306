/*
 * Common status fields for slave entries: an identification string, a status and a message. All
 * three are marked read-only for property-grid style display.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public abstract class SlaveInfoBase : System.IDisposable
    {
        protected SlaveInfoBase()
        {
            Status = SlaveStatus.offline;
            StatusMessage = "No Message yet";
            IdentificationString = "";
        }

        protected SlaveInfoBase(string identificationString, SlaveStatus status, string statusMessage)
        {
            Status = status;
            StatusMessage = statusMessage;
            IdentificationString = identificationString;
        }

        #region properties
        /// <summary>
        /// StringEnumConverter writes the status as its name, such as "offline", instead of its
        /// number, so renaming enum members changes the JSON.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SlaveStatus Status { get; set; }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "statusMessage")]
        public string StatusMessage { get; set; }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "identificationString")]
        public string IdentificationString { get; set; }
        #endregion properties

        #region Dispose
        /// <summary>
        /// Resets to unknown and empty strings. StorageSlaveInfo calls this after disposing its own
        /// storage and cleanup entries.
        /// </summary>
        public virtual void Dispose()
        {
            Status = SlaveStatus.unknown;
            StatusMessage = string.Empty;
            IdentificationString = string.Empty;
        }
        #endregion Dispose
    }
}
