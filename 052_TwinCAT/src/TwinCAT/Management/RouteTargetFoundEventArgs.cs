/*
 * Event data that hands one ConfiguredRoute, fixed at construction, to event handlers.
 */
using System;

namespace TwinCAT.Management
{
    public class RouteTargetFoundEventArgs : EventArgs
    {
        public readonly ConfiguredRoute RouteTarget;
        public RouteTargetFoundEventArgs(ConfiguredRoute target)
        {
            this.RouteTarget = target;
        }
    }
}
