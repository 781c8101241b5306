namespace TwinCAT.SystemService.Services
{
    /// <summary>
    /// describes the reason why a slot with a license key has been changed
    /// </summary>
    public enum SlotChangedReason
    {
        /// <summary>
        /// unknown type of change
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// the slot has been added
        /// </summary>
        Added = 1,
        /// <summary>
        /// the slot has been removed (by consuming a license or by removing an user slot)
        /// </summary>
        Removed = 2,
        /// <summary>
        /// the slot has been changed, re-read this entry
        /// </summary>
        Changed = 3
    }
}
