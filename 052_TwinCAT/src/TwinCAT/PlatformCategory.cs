namespace TwinCAT
{
    /// <summary>
    /// Supported/Compatible platform
    /// </summary>
    [System.Flags]
    public enum PlatformCategory
    {
        /// <summary>
        /// No platform at all
        /// </summary>
        None = 0,
        /// <summary>
        /// PC platform
        /// </summary>
        PC = 1,
        /// <summary>
        /// Industry PC platform
        /// </summary>
        CX = 2,
        /// <summary>
        /// Embedded platform
        /// </summary>
        BX = 4,
        /// <summary>
        /// PC and CX platform
        /// </summary>
        PC_CX = PC | CX,
        /// <summary>
        /// CX and BX platform
        /// </summary>
        CX_BX = CX | BX,
        /// <summary>
        /// All platforms
        /// </summary>
        All = PC | CX | BX
    }
}
