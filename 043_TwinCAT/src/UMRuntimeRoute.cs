/*
 * Models a user-mode runtime as a registered route that borrows its fingerprint, addressing,
 * interfaces and protocol from a host route, but uses no secure settings.
 */
using TwinCAT.Ads;
using TwinCAT.Network;
using System.Collections.Generic;

namespace TwinCAT
{
    public class UMRuntimeRoute : RegisteredRoute
    {
        public UMRuntimeRoute(string name, AmsNetId netId, RegisteredRoute host)
            : base(name, netId, AdsSecureSettings.None, host.FingerPrint, host.Addressing, host.NetworkInterfaces,
                       host.HostNameInternal, host.RouteProtocol, "UserMode Runtime", host.RTSystem, host.NetId)
        { }

        public override bool IsUserModeRuntime => true;
    }
}
