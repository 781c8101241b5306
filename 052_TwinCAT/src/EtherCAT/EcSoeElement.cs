namespace EtherCAT
{
    using System;

    /// <summary>
    /// Each element is a single bit, so a request can combine several and test them with HasFlag.
    /// </summary>
    [Flags]
    internal enum EcSoeElement : int
    {
        /// <summary>
        /// 0x1
        /// </summary>
        Datastate = 1 << 0,
        /// <summary>
        /// 0x2
        /// </summary>
        Name = 1 << 1,
        /// <summary>
        /// 0x4
        /// </summary>
        Attribute = 1 << 2,
        /// <summary>
        /// 0x8
        /// </summary>
        Unit = 1 << 3,
        /// <summary>
        /// 0x10
        /// </summary>
        Min = 1 << 4,
        /// <summary>
        /// 0x20
        /// </summary>
        Max = 1 << 5,
        /// <summary>
        /// 0x40
        /// </summary>
        Value = 1 << 6,
        /// <summary>
        /// 0x80
        /// </summary>
        Default = 1 << 7,
    }
}
