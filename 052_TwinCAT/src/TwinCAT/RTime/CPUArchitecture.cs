namespace TwinCAT.RTime
{
    /// <summary>
    /// CPU architecture of TwinCAT RealTime
    /// </summary>
    public enum CPUArchitecture
    {
        /// <summary>
        /// None means the architecture is unknown or was not reported.
        /// </summary>
        None = 0,
        /// <summary>
        /// X86 AMD64
        /// </summary>
        X86AMD64 = 1,
        /// <summary>
        /// ARM platform
        /// </summary>
        ARM = 2 
    }
}
