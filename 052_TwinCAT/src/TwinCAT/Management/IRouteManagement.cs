/*
 * Declares route administration: reading the actual and reachable route sets, adding and removing
 * routes, adding gateway routes, and searching for targets by IP address, AmsNetId, string or
 * IRoute. Most members take an optional IProgressProvider last, and several also name an executing
 * or destination system by AmsNetId alongside the route.
 */
using System;
using System.Collections.Generic;
using System.Net;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT.Management
{
    /// <summary>
    /// Exposes methods for route management
    /// </summary>
    public interface IRouteManagement
    {
        RouteTargetCollection ActualRoutes { get; }
        RouteTargetCollection ReachableRoutes { get; }
        /// <summary>
        /// Raised with RoutesChangedArgs and tied to ActualRoutes; ReachableRoutes has no change
        /// event here.
        /// </summary>
        event EventHandler<RoutesChangedArgs> ActualRoutesChanged;
        /// <summary>
        /// Defaults addressing to default(RouteAddressingType), the enum's zero value, while the
        /// IRoute overloads default to IPAddress, so omitting it can select different addressing.
        /// This overload also has no mode parameter.
        /// </summary>
        IRoute AddRoute(string routeAddress, Credentials routeCredentials, RouteAddressingType addressing = default, bool temporary = false, IProgressProvider progress = null);
        IRoute AddRoute(AmsNetId destinationSystem, string route, Credentials routeCredentials, RouteAddressingType addressing = default, RouteChangeMode mode = RouteChangeMode.Both, bool temporary = false, IProgressProvider progress = null);
        IRoute AddRoute(AmsNetId destinationSystem, IRoute route, Credentials routeCredentials, RouteAddressingType addressing = RouteAddressingType.IPAddress, RouteChangeMode mode = RouteChangeMode.Both, bool temporary = false, IProgressProvider progress = null);
        IRoute AddRoute(IRoute route, Credentials routeCredentials, RouteAddressingType addressing = RouteAddressingType.IPAddress, RouteChangeMode mode = RouteChangeMode.Both, bool temporary = false, IProgressProvider progress = null);
        /// <summary>
        /// The only member that takes a RoutePersistanceType; persistence defaults to Persistent.
        /// </summary>
        void AddGatewayRoute(AmsNetId executingSystem, AmsNetId destinationSystem, Credentials destinationCredentials, IRoute gateway, IRoute subRoute, RoutePersistanceType persistence = RoutePersistanceType.Persistent, IProgressProvider progress = null);
        void RemoveRoute(AmsNetId route, RouteChangeMode mode = RouteChangeMode.Both, IProgressProvider progress = null);
        void RemoveRoute(string routeName, RouteChangeMode mode = RouteChangeMode.Both, IProgressProvider progress = null);
        /// <summary>
        /// Plural form: takes a whole RouteTargetCollection for one destination system, with the
        /// same mode default, Both, as the single removals.
        /// </summary>
        void RemoveRoutes(AmsNetId destinationSystem, RouteTargetCollection routes, RouteChangeMode mode = RouteChangeMode.Both, IProgressProvider progress = null);
        void RemoveRoute(AmsNetId destinationSystem, IRoute route, RouteChangeMode mode = RouteChangeMode.Both, IProgressProvider progress = null);
        void RemoveRoute(IRoute route, RouteChangeMode mode = RouteChangeMode.Both, IProgressProvider progress = null);
        IRoute SearchTarget(IPAddress address, IProgressProvider progress = null);
        /// <summary>
        /// When timeout is omitted, default gives TimeSpan.Zero.
        /// </summary>
        IRoute SearchTarget(AmsNetId executingSystem, IPAddress address, TimeSpan timeout = default, IProgressProvider progress = null);
        IRoute SearchTarget(AmsNetId executingSystem, IRoute route, TimeSpan timeout = default, IProgressProvider progress = null);
        IRoute SearchTarget(AmsNetId executingSystem, AmsNetId address, TimeSpan timeout = default, IProgressProvider progress = null);
        IEnumerable<IRoute> SearchTargets(AmsNetId address, IProgressProvider progress = null);
        IEnumerable<IRoute> SearchTargets(IProgressProvider progress = null);
        /// <summary>
        /// onlyFirst defaults to false; searchAddresses is an array of strings, so several
        /// addresses go in one call.
        /// </summary>
        IEnumerable<IRoute> SearchTargets(AmsNetId executingSystem, string[] searchAddresses, TimeSpan timeout = default, bool onlyFirst = false, IProgressProvider progress = null);
        IEnumerable<IRoute> SearchTargets(string address, IProgressProvider progress = null);
    }
}
