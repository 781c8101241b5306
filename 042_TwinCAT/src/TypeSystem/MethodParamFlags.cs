namespace TwinCAT.TypeSystem
{
    using System;

    /// <summary>
    /// Flags describing method parameter
    /// </summary>
    [Flags]
    public enum MethodParamFlags : uint
    {
        /// <summary>
        /// In parameter
        /// </summary>
        In = 0x0001,

        /// <summary>
        /// Out parameter
        /// </summary>
        Out = 0x0002,

        /// <summary>
        /// By reference parameter
        /// </summary>
        ByReference = 0x0004,

        /// <summary>
        /// Rpc Out Pointer
        /// </summary>
        RpcOutPtr = 0x0008,

        /// <summary>
        /// Attributes present
        /// </summary>
        Attributes = 0x0040,

        /// <summary>
        /// Rpc Array Dimension
        /// </summary>
        MaskRpcArrayDim = 0x00000030,
    }
}
