using System;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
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
