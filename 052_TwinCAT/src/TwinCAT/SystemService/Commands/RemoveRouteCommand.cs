/*
 * Removes a route by reusing AddRouteBaseCommand with the route, optional credentials, destination
 * and executing systems, change mode and persistence. Every constructor chains into that base
 * constructor. Overloads without credentials pass null and RoutePersistanceType.None, and
 * overloads without an executing system use AmsNetId.Local. The command name and description are
 * formatted from the route and the destination.
 */
using System.Globalization;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Management;
using TwinCAT.SystemService.Properties;

namespace TwinCAT.SystemService.Commands;

public class RemoveRouteCommand : AddRouteBaseCommand
{
    /// <summary>
    /// With no destination given, the route is removed on the local system.
    /// </summary>
    public RemoveRouteCommand(IRoute route, RouteChangeMode mode, SystemServiceContext context) :
        this(route, AmsNetId.Local, mode, context)
    {
    }

    /// <summary>
    /// This overload casts the route to IRouteAddressed, so a route without that interface throws
    /// InvalidCastException.
    /// </summary>
    public RemoveRouteCommand(IRoute route, AmsNetId destinationSystem, RouteChangeMode mode,
        SystemServiceContext context) : base((IRouteAddressed)route, null, destinationSystem, AmsNetId.Local, mode,
        RoutePersistanceType.None, string.Format(CultureInfo.CurrentCulture,
            Resources.RemoveRouteCommand_Name, route, destinationSystem), context)
    {
    }

    public RemoveRouteCommand(
        IRoute route,
        AmsNetId destinationSystem,
        AmsNetId executingSystem,
        RouteChangeMode mode,
        SystemServiceContext context)
        : base(route, null, destinationSystem, executingSystem, mode, RoutePersistanceType.None,
            string.Format(CultureInfo.CurrentCulture, Resources.RemoveRouteCommand_Name,
                route, destinationSystem), context)
    {
    }

    public RemoveRouteCommand(IRoute route, Credentials routeCredentials, AmsNetId destinationSystem,
        RouteChangeMode mode, RoutePersistanceType persistance, SystemServiceContext context) : base(route,
        routeCredentials, destinationSystem, AmsNetId.Local, mode, persistance,
        string.Format(CultureInfo.CurrentCulture, Resources.RemoveRouteCommand_Name, route,
            destinationSystem),
        context)
    {
    }

    public RemoveRouteCommand(IRoute route, Credentials routeCredentials, AmsNetId destinationSystem,
        AmsNetId executingSystem, RouteChangeMode mode, RoutePersistanceType persistance,
        SystemServiceContext context) :
        base(route, routeCredentials, destinationSystem, executingSystem, mode, persistance,
            string.Format(CultureInfo.CurrentCulture, Resources.RemoveRouteCommand_Name, route, destinationSystem),
            context)
    {
    }

    /// <summary>
    /// Builds the description from the base class's Route and DestinationRoute, not from the
    /// constructor arguments.
    /// </summary>
    protected override string OnGetDescription()
    {
        return string.Format(CultureInfo.CurrentCulture, Resources.RemoveRouteCommand_Description, Route,
            DestinationRoute);
    }
}
