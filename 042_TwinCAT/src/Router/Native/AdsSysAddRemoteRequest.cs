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

    /// <summary>
    /// An add route request of the system service (and the entry of the route list it answers).
    /// </summary>
    public class AdsSysAddRemoteRequest
    {
        public AmsNetId netId = AmsNetId.Empty;
        public RouteProtocolType nTransType;
        public AdsSysAddRemoteFlag dwFlags;
        public uint nTimeout;
        public uint nMaxFragment;
        public uint reserved2;
        public uint reserved3;
        public uint reserved4;
        public uint cbAddress;
        public uint cbName;
        public uint cbAddNetIds;
        public string address = string.Empty;
        public string name = string.Empty;
        /// <summary>Additional NetIds of the route (not marshalled here).</summary>
        public AmsNetId[]? addNetIds;
        /// <summary>The TLS part of the request (raw, not marshalled here).</summary>
        public byte[]? tls;
        public AmsNetId? remoteNetId;
    }
}
