namespace TwinCAT.SystemService
{
    /// <summary>
    /// Local Routes Hard Access Mode (requires TwinCAT v2.11 Build 1540)
    /// </summary>
    public enum LocalRoutesAccessMode
    {
        /// <summary>
        /// Using mutex to cyclically lock the local routes
        /// </summary>
        Cyclic = 1,
        /// <summary>
        /// Using mutex for acquire and release to ensure that no one else changes the routes
        /// </summary>
        OnAccess = 2
    }
}
