/*
 * Removes a set of routes from one destination system by adding one RemoveRouteCommand child per
 * route to a command collection. The constructor requires that the collection's context names the
 * same target as the destination. Preparation checks reachability and registration first, then
 * adds the children before base preparation runs.
 */
using System;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Management;

namespace TwinCAT.SystemService.Commands;

public class RemoveRoutesCommand : CommandCollection
{
    private AmsNetId _destinationSystem;
    private RouteTargetCollection _routes;
    private RouteChangeMode _mode = RouteChangeMode.Both;

    public RemoveRoutesCommand(RouteTargetCollection routes, AmsNetId destinationSystem, 
        RouteChangeMode mode, SystemServiceContext context) 
        : base("RemoveRoutesCommand", context)
    {
        if (destinationSystem == null)
            throw new ArgumentNullException(nameof(destinationSystem));
        if (routes == null)
            throw new ArgumentNullException(nameof(routes));
        // The NetId obtained from TryGetContext must name the same target as destinationSystem,
        // otherwise ArgumentException is thrown.
        routes.TryGetContext(out AmsNetId ctx);
        if (!AdsHelper.IsSameTarget(ctx, destinationSystem))
            throw new ArgumentException("Route context mismatch!", nameof(routes));

        _destinationSystem = destinationSystem;
        _routes = routes;
        _mode = mode;
    }

    protected override void OnProcessingPrepare(CommandAction action, IProgressProvider progress)
    {
        // verify destination is online
        if (!this.Context.SystemService.IsReachable(this._destinationSystem))
            throw new TargetNotConnectedException(this._destinationSystem);

        // verify all routes to configure exist at destination
        if (!this.Context.SystemService.AreConnectedFrom(this._destinationSystem, this._routes.ToNetIds(), progress))
            throw new ArgumentException("Cannot Remove Routes because not all routes to delete are registered at the destination system!");

        // Each element is cast to ConfiguredRoute, so an element of another type throws
        // InvalidCastException during preparation.
        foreach (ConfiguredRoute route in this._routes)
        {
            // add delete command
            this.Add(new RemoveRouteCommand(route, this._destinationSystem, this._mode, this.Context));
        }

        // Base preparation runs after the children are added, so they are already part of the
        // collection when it is processed.
        base.OnProcessingPrepare(action, progress);
    }

    /// <summary>
    /// Hides the base Context and casts it, which throws InvalidCastException if the base context
    /// is not a SystemServiceContext.
    /// </summary>
    public new SystemServiceContext Context => (SystemServiceContext)base.Context;
}
