/*
 * Event data pairing a RouteTargetChangedReason with the RouteTargetCollection it applies to; both
 * are readonly fields set once in the constructor.
 */
using System;

namespace TwinCAT.Management
{
    public class RoutesChangedArgs : EventArgs
    {
        public readonly RouteTargetCollection ChangedTargets;
        public readonly RouteTargetChangedReason Reason;
        public RoutesChangedArgs(RouteTargetChangedReason reason, RouteTargetCollection changedTargets)
        {
            this.Reason = reason;
            this.ChangedTargets = changedTargets;
        }
    }
}
