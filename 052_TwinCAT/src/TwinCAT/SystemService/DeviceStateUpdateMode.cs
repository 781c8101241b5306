namespace TwinCAT.SystemService
{
    /// <summary>
    /// Device state update mode
    /// </summary>
    public enum DeviceStateUpdateMode
    {
        /// <summary>
        /// None disables updates; OnAccess updates when read; Automatic updates without being
        /// asked.
        /// </summary>
        None = 0,
        OnAccess = 1,
        Automatic = 2
    }
}
