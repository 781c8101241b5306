namespace TwinCAT.Management
{
    /// <summary>
    /// The reason of a route target change
    /// </summary>
    public enum RouteTargetChangedReason
    {
        /// <summary>
        /// Numeric values may be stored or compared, so do not renumber them.
        /// </summary>
        Added = 0,
        Removed = 1,
        Changed = 2
    }
}
