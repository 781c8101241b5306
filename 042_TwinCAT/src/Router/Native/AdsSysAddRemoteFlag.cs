using System;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// Flags of an add route request.
    /// </summary>
    [Flags]
    public enum AdsSysAddRemoteFlag : uint
    {
        None = 0,
        /// <summary>The route is kept only until the router restarts.</summary>
        Temporary = 0x0001,
        /// <summary>An existing route of the same name is replaced.</summary>
        Overwrite = 0x0002,
        /// <summary>The route is a static (configured) route.</summary>
        Static = 0x0004,
    }
}
