/*
 * Declares route availability queries as overloads keyed by AmsNetId, AmsAddress or IRoute. The
 * plural forms take a whole sequence and return one bool for the set. The "From" members and
 * GetRemoteRoutes also name a source or remote system by AmsNetId and accept an IProgressProvider.
 */
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT.Management
{
    /// <summary>
    /// Exposes methods to check the availability of routes
    /// </summary>
    public interface IRouteAvailibility
    {
        bool AreConnected(IEnumerable<AmsNetId> netIds);
        bool AreConnected(IEnumerable<IRoute> targets);
        /// <summary>
        /// Unlike AreReachableFrom and IsConnectedFrom, progress has no default here, so callers
        /// must pass it, even if only as null.
        /// </summary>
        bool AreConnectedFrom(AmsNetId destinationSystem, ICollection<AmsNetId> netIds, IProgressProvider progress);
        bool AreOnline(IEnumerable<AmsAddress> addresses);
        bool AreOnline(IEnumerable<AmsNetId> netIds);
        bool AreOnline(IEnumerable<IRoute> routes);
        bool AreReachable(IEnumerable<AmsNetId> netIds);
        bool AreReachable(IEnumerable<IRoute> netIds);
        bool AreReachableFrom(AmsNetId source, IEnumerable<AmsNetId> targets, IProgressProvider progress = null);
        void EnsureReachable(AmsAddress target);
        void EnsureReachable(AmsNetId target);
        void EnsureReachable(IRoute route);
        /// <summary>
        /// Returns an AdsState for one system rather than a bool.
        /// </summary>
        AdsState GetCurrentTargetState(AmsNetId targetSystem);
        RouteTargetCollection GetRemoteRoutes(AmsNetId remoteSystem, IProgressProvider progress = null);
        bool IsActive(AmsAddress target);
        bool IsActive(AmsNetId target);
        bool IsActive(IRoute target);
        bool IsConnected(AmsNetId target);
        bool IsConnected(IRoute target);
        bool IsConnectedFrom(AmsNetId destinationSystem, AmsNetId netId, IProgressProvider progress = null);
        /// <summary>
        /// Takes no target argument, unlike every other IsOnline overload.
        /// </summary>
        bool IsOnline();
        bool IsOnline(AmsAddress address);
        bool IsOnline(AmsNetId target);
        bool IsOnline(IRoute target);
        bool IsReachable(AmsNetId target);
        bool IsReachable(IRoute target);
        bool IsReachableFrom(AmsNetId source, AmsNetId target, IProgressProvider progress = null);
    }
}
