using System;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper
{
    public static partial class InternalComm_Enums
    {
    public enum CancelTypes
    {
        Single,
        /// <summary>
        /// All applies to every target in the Targets array; Single applies to one target only.
        /// </summary>
        All, //All Targets defined in Targets Array
        /// <summary>
        /// Not set (a command's default); receivers do not act on it.
        /// </summary>
        Invalid
    }
    public enum HistoricalStreamStates
    {
        Pause,
        Continue,
        Stop,
        /// <summary>
        /// Skip mode of the external historical state command; the slaves act on none but the three above.
        /// </summary>
        Skip,
        /// <summary>
        /// Not set (a command's default).
        /// </summary>
        Invalid
    }
    public enum RecordControlTypes
    {
        CancelAllRecordings,
        /// <summary>
        /// Not set (a command's default).
        /// </summary>
        Invalid
    }
}
}
