using TwinCAT.Ads;
using TwinCAT.Management;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Adds a sub route to the route table of one system: a static route to the sub route's NetId at its
    /// gateway's address (<see cref="IGatewayRouteInfo.GatewayIP"/>).
    /// </summary>
    public class AddGatewayRouteCommand : AddRouteCommand
    {
        public AddGatewayRouteCommand(IGatewayRouteInfo subRoute, AmsNetId destinationSystem, Credentials destinationCredentials,
            AmsNetId executingSystem, SystemServiceContext context)
            : base(subRoute, AdsSecureSettings.None, Credentials.Empty, destinationSystem, destinationCredentials, executingSystem,
                  RouteChangeMode.Single, RoutePersistanceType.Static, RoutePersistanceType.Static, context)
        {
        }
    }
}
