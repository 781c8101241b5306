namespace TwinCAT.SystemManager.Compare
{
    /// <summary>
    /// Ethercat Terminal Type
    /// </summary>
    public enum EcBoxType
    {
        /// <summary>
        /// None means the box is neither coupler nor terminal.
        /// </summary>
        None = 0,
        Coupler = 1,
        Terminal = 2
    }
}
