/*
 * Defines what a router exposes to callers: its own net id, adding and removing routes by net id
 * or by name, an asynchronous start with cancellation and a synchronous stop, a read-only route
 * list, and a lifecycle status whose changes are raised as an event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads.TcpRouter
{
    /// <summary>
    /// Lifecycle states reported through RouterStatus and carried by RouterStatusChanged; None is
    /// the default value.
    /// </summary>
    public enum RouterStatus
    {
        None,
        Initializing,
        Starting,
        Started,
        Stopping,
        Stopped,
        /// <summary>Started and linked to the remote systems.</summary>
        Linked,
    }

    public interface IAmsRouter
    {
        AmsNetId NetId { get; }
        void AddRoute(Configuration.Route route);
        bool RemoveRoute(AmsNetId netId);
        bool RemoveRoute(string route);
        Task StartAsync(CancellationToken cancel);
        void Stop();
        bool TryAddRoute(Configuration.Route route);

        bool IsRunning { get; }
        bool IsActive { get; }
        RouterStatus RouterStatus { get; }
        event EventHandler<RouterStatusChangedEventArgs> RouterStatusChanged;

        IReadOnlyList<Configuration.Route> Routes { get; }
    }
}
