namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Mode how to convert string to actual value 
    /// </summary>
    public enum StringConvertMode
    {
        /// <summary>
        /// String fits into a well-defined buffer length
        /// </summary>
        FixedLength,

        /// <summary>
        /// Fixed length strings which are terminated by zeros
        /// </summary>
        FixedLengthZeroTerminated,

        /// <summary>
        /// String length is defined by the terminating zero  e.g. 05 48 65 6C 6C 6F 00
        /// </summary>
        ZeroTerminated,

        /// <summary>
        /// String length is defined by a preceeding byte
        /// </summary>
        LengthPrefix,

        /// <summary>
        /// Name of <see cref="FixedLengthZeroTerminated"/> that some callers use.
        /// </summary>
        Compatible = FixedLengthZeroTerminated
    }
}
