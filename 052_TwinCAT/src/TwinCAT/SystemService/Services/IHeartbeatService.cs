using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.Services
{
    /// <summary>
    /// The heartbeat service
    /// </summary>
    public interface IHeartbeatService
    {
        /// <summary>
        /// To be triggered periodically, indicates the living status of the targets
        /// </summary>
        event System.EventHandler<HeartbeatEventArgs> Heartbeat;

        /// <summary>
        /// Gets whether the target of the specified IP is active (responding) in the network or not
        /// </summary>
        /// <param name="ip">The IP address of the target</param>
        /// <returns>True - if it can be reached; otherwise. False</returns>
        bool IsActive(IPAddress ip);

        /// <summary>
        /// Gets whether the target of the specified AMS ID is active (responding) in the network or not
        /// </summary>
        /// <param name="netID">The AMS NetID of the target</param>
        /// <returns>True - if it can be reached; otherwise. False</returns>
        bool IsActive(AmsNetId netID);

        /// <summary>
        /// Gets whether the target is active (responding) in the network or not
        /// </summary>
        /// <param name="target">The specific route target</param>
        /// <returns>True - if it can be reached; otherwise. False</returns>
        bool IsActive(IRoute target);

        /// <summary>
        /// Occurs when the living status of any target changes
        /// </summary>
        event System.EventHandler<HeartbeatEventArgs> LivingStatusChanged;

        /// <summary>
        /// Lookup the specified targets of the specified IP address
        /// </summary>
        /// <param name="ip">The IP address of the searched target</param>
        /// <returns>A collection of found targets of the specified IP address</returns>
        RouteTargetCollection Lookup(IPAddress ip);

        /// <summary>
        /// Lookup the specified target named of the specified name
        /// </summary>
        /// <param name="routeName">The target name</param>
        /// <returns>The found target of the specified name</returns>
        RouteTargetCollection LookupName(string routeName);

        RouteTargetCollection LookupName(string routeName, bool onlyFirst);
        /// <summary>
        /// Lookup the specified targets of the specified AMS net id
        /// </summary>
        /// <param name="amsNetId">The AMS net id of the serached targets</param>
        /// <returns>The found target(s) of the specified AMS net id</returns>
        RouteTargetCollection Lookup(AmsNetId amsNetId);

        /// <summary>
        /// Matches the targets, active in the wire, that correspond to the specified ip address or name.
        /// </summary>
        /// <param name="addressOrName">The match pattern: ipaddress or name</param>
        /// <param name="matches">The matched targets</param>
        /// <returns>true if there is a match; otherwise, false</returns>
        bool TryMatch(string addressOrName, [NotNullWhen(true)] out IEnumerable<RouteTarget>? matches);

        /// <summary>
        /// the collection of online targets active on the wire
        /// </summary>
        RouteTargetCollection OnlineTargets { get; }

        /// <summary>
        /// Requests to lookup the complete targets in all connected adapters again
        /// </summary>
        void RefreshRequest();

        /// <summary>
        /// Renews the specified target 
        /// </summary>
        /// <param name="target">the target being renewed</param>
        /// <returns>True - the target is renewed, False - the target is not renewed because no longer active</returns>
        bool Renew(RouteTarget target);
        bool Align(RouteTarget target);
        /// <summary>
        /// Requests to lookup within the specified target
        /// </summary>
        /// <param name="target">the target being refreshed</param>
        void RefreshRequest(RouteTarget target);

#if !DESKTOP
        /// <summary>
        /// Occurs when the routes registered to the running TwinCAT System (router) are changed
        /// </summary>
        event System.EventHandler<TwinCAT.Management.RoutesChangedArgs>? RegisteredRoutesChanged;
#endif

        /// <summary>
        /// the collection of route targets (controllers) found on the wire (passivley detected and activley detected (next router hop identifier)
        /// </summary>
        System.Collections.ObjectModel.ReadOnlyCollection<RouteTarget> RouteTargets { get; }

        /// <summary>
        /// Occurs when the routes found in the wire are changed
        /// </summary>
        event System.EventHandler<TwinCAT.Management.RoutesChangedArgs>? FoundRoutesChanged;
    }
}
