/*
 * Slave entry that pairs the shared status fields with one storage description and one cleanup
 * entry, and copies or disposes all of them together.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class StorageSlaveInfo : SlaveInfoBase
    {

        public StorageSlaveInfo() : base()
        {
            Storage = new StorageInfo();

            Cleanup = new CleanupSlaveInfo();
        }

        public StorageSlaveInfo(StorageInfo storageInfo, string identificationString, SlaveStatus status, string statusMessage) : base(identificationString,status,statusMessage)
        {
            Storage = storageInfo;

            // As in the parameterless constructor, Cleanup starts non-null. storageInfo is stored
            // exactly as given, even when it is null.
            Cleanup = new CleanupSlaveInfo();
        }

        #region Properties
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "storage")]
        public StorageInfo Storage { get; set; }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "cleanup")]
        public CleanupSlaveInfo Cleanup { get; set; }

        #endregion Properties

        #region Clone Constructor
        /// <summary>
        /// Requires Storage to be non-null. The storage clone still shares its specific-info
        /// dictionary, and a null Cleanup becomes a fresh default entry.
        /// </summary>
        public StorageSlaveInfo Clone()
        {
            return new StorageSlaveInfo(Storage.Clone(), IdentificationString, Status, StatusMessage)
            {
                Cleanup = Cleanup?.Clone() ?? new CleanupSlaveInfo()
            };
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Disposes the child entries before resetting its own status. Storage must be non-null
        /// here, while Cleanup may be null.
        /// </summary>
        public override void Dispose()
        {
            Storage.Dispose();
            Cleanup?.Dispose();
            base.Dispose();
        }

        #endregion IDisposable Support
    }
}
