namespace TwinCAT
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Defines different ways for addressing hosts.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use type 'TwinCAT.RouteAddressingType' instead", true)]
    public enum HostAddressingType
    {
        /// <summary>
        /// Unknown addressing type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Host is addressed using it's IP address.
        /// </summary>
        IPAddress = 1,

        /// <summary>
        /// Host is addressed using it's hostname.
        /// </summary>
        HostName = 2,
    }
}
