using System;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums
{
    public enum CancelTypes
    {
        Single,
        /// <summary>
        /// All applies to every target in the Targets array; Single applies to one target only.
        /// </summary>
        All //All Targets defined in Targets Array
    }
    public enum HistoricalStreamStates
    {
        Pause,
        Continue,
        Stop
    }
    public enum RecordControlTypes
    {
        CancelAllRecordings
    }
}
