using System;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Options for time range queries on recorded files.
    /// </summary>
    [Flags]
    public enum QueryFlags
    {
        None,// 0

        /// <summary>
        /// If multiple queries are made, could be beneficial to reuse range objects and file tables.
        /// When active ReleaseData() has to be called on used csv and tay files after query
        /// </summary>
        ReuseMemory = 0x1
    }
}
