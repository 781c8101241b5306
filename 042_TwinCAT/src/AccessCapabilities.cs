using System;

namespace TwinCAT
{
    /// <summary>
    /// What a connection or session may do.
    /// </summary>
    [Flags]
    public enum AccessCapabilities
    {
        None = 0,
    }
}
