namespace TwinCAT.RTime
{
    /// <summary>
    /// The CPU vendor of TwinCAT RealTime
    /// </summary>
    public enum CPUVendor
    {
        /// <summary>
        /// None means the vendor is unknown or was not reported.
        /// </summary>
        None = 0,
        Intel = 1,
        AMD = 2
    }
}
