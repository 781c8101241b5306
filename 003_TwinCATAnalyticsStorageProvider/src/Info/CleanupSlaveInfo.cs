/*
 * Status entry for a cleanup worker; it adds only a copy method to the shared status fields of
 * SlaveInfoBase.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class CleanupSlaveInfo : SlaveInfoBase
    {
        public CleanupSlaveInfo() : base()
        {
        }

        public CleanupSlaveInfo(string identificationString, SlaveStatus status, string statusMessage) : base(identificationString, status, statusMessage)
        {
        }

        #region Clone Constructor

        /// <summary>
        /// Builds a new instance from the three base fields, so the copy carries the identification
        /// string, status and message.
        /// </summary>
        public CleanupSlaveInfo Clone()
        {
            return new CleanupSlaveInfo(IdentificationString, Status, StatusMessage);
        }

        #endregion
    }
}
